using System;

namespace PrinterSetup
{
    static class ScanCommon
    {
        public static bool Shortcut(string name, string target) { throw new NotImplementedException("ScanCommon.Shortcut: [E1]"); }
        public static int CheckUser(string user, string pass) { throw new NotImplementedException("ScanCommon.CheckUser: [E1]"); }
        public static void ResetPassword(string user, string pass) { throw new NotImplementedException("ScanCommon.ResetPassword: [E1]"); }
    }
}
