using System;

namespace PrinterSetup
{
    static class SetupLease
    {
        public static IDisposable EnterInstall() { throw new NotImplementedException("SetupLease.EnterInstall: [D]"); }
    }
}
