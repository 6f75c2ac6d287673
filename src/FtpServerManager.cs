using System;

namespace PrinterSetup
{
    static class FtpServerManager
    {
        public static void Start() { throw new NotImplementedException("FtpServerManager.Start: [E2]"); }
        public static void Stop() { throw new NotImplementedException("FtpServerManager.Stop: [E2]"); }
        public static string Status() { throw new NotImplementedException("FtpServerManager.Status: [E2]"); }
        public static string History() { throw new NotImplementedException("FtpServerManager.History: [E2]"); }
    }
}
