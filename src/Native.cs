using System;

namespace PrinterSetup
{
    static class Native
    {
        public static bool PrinterExists(string name) { throw new NotImplementedException("Native.PrinterExists: [D]"); }
        public static string SharePath(string share) { throw new NotImplementedException("Native.SharePath: [E1]"); }
    }
}
