using System;
using Microsoft.Win32;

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

        /// <summary>
        /// The folder an SMB share of this name points at, or null when there is no such share. The server service keeps
        /// every share as a value of its Shares key, with a "Path=" line among the value's strings.
        /// </summary>
        public static string SharePath(string share)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
                {
                    string[] lines = key == null ? null : key.GetValue(share) as string[];
                    if (lines != null)
                        foreach (string line in lines)
                            if (line.StartsWith("Path=", StringComparison.OrdinalIgnoreCase)) return line.Substring(5);
                    return null;
                }
            }
            catch (Exception ex) { throw new Exception("이 PC의 공유 정보를 읽지 못했어요: " + ex.Message); }
        }
    }
}
