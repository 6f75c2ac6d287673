using System;
using System.Collections.Generic;

namespace PrinterSetup
{
    class ScanShareResult
    {
        public string Path;
        public List<string> Notes = new List<string>();
    }

    static class ScanShare
    {
        public static ScanShareResult Run(string path, string share, string user, string pass, bool shortcut, bool legacy, Action<string> log) { throw new NotImplementedException("ScanShare.Run: [E1]"); }
    }
}
