using System;

namespace PrinterSetup
{
    static class FtpScan
    {
        public static ScanShareResult Run(string path, string user, string pass, int port, bool shortcut, Action<string> log) { throw new NotImplementedException("FtpScan.Run: [E2]"); }
    }
}
