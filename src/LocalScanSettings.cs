using System;

namespace PrinterSetup
{
    static class LocalScanSettings
    {
        public static string LocalPath(string path) { throw new NotImplementedException("LocalScanSettings.LocalPath: [E1]"); }
        public static bool SamePath(string a, string b) { throw new NotImplementedException("LocalScanSettings.SamePath: [E1]"); }
    }
}
