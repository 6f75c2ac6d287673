using System;

namespace PrinterSetup
{
    static class FtpExternal
    {
        public static string PortOwner(int port) { throw new NotImplementedException("FtpExternal.PortOwner: [E2]"); }
        public static string KyoceraSettings() { throw new NotImplementedException("FtpExternal.KyoceraSettings: [E2]"); }
        public static void StartKyoceraReceiver() { throw new NotImplementedException("FtpExternal.StartKyoceraReceiver: [E2]"); }
        public static void OpenKyocera() { throw new NotImplementedException("FtpExternal.OpenKyocera: [E2]"); }
    }
}
