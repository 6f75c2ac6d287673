using System;
using System.Collections.Generic;

namespace PrinterSetup
{
    class Printing
    {
        public bool LastPackageMissing;
        public Printing(Catalog catalog, Action<string> log) { }
        public bool Install(PrinterJob job, Action<string> progress, List<string> done, out string defaultName) { throw new NotImplementedException("Printing.Install: [D]"); }
        public void SetDefault(string name) { throw new NotImplementedException("Printing.SetDefault: [D]"); }
        public static void PrintTestPage(string name) { throw new NotImplementedException("Printing.PrintTestPage: [D]"); }
        public static void SafeExtract(string zip, string dir) { throw new NotImplementedException("Printing.SafeExtract: [D]"); }
    }
}
