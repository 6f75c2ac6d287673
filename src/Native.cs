using System;

namespace PrinterSetup
{
    static class Native
    {
        /// <summary>Whether a printer of that name is installed (names compare without case, as the spooler's do).</summary>
        public static bool PrinterExists(string name)
        {
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static string SharePath(string share) { throw new NotImplementedException("Native.SharePath: [E1]"); }
    }
}
