using System;

namespace PrinterSetup
{
    static class FtpConnectionTest
    {
        public static string Check(string host, int port, string localPath, string user, string pass, string root) { throw new NotImplementedException("FtpConnectionTest.Check: [E2]"); }
        public static string FtpExternalPath(string text) { throw new NotImplementedException("FtpConnectionTest.FtpExternalPath: [E2]"); }
    }
}
