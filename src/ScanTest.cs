using System;

namespace PrinterSetup
{
    static class ScanTest
    {
        public static string PcCheck(string pcIp, string share, string user, string pass, string path, Action<string> log) { throw new NotImplementedException("ScanTest.PcCheck: [E1]"); }
    }
}
