using System;

namespace PrinterSetup
{
    static class KyoceraUtilityInstaller
    {
        public static void Install() { throw new NotImplementedException("KyoceraUtilityInstaller.Install: [E2]"); }
    }
}
