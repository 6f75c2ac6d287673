using System;

namespace PrinterSetup
{
    static class IpWatchInstaller
    {
        public static void Install(Action<string> log) { throw new NotImplementedException("IpWatchInstaller.Install: [L]"); }
    }
}
