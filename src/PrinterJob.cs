using System;
using System.Collections.Generic;

namespace PrinterSetup
{
    class PrintOption { }

    class PrinterJob
    {
        public DriverEntry Driver;
        public List<PrintOption> Options = new List<PrintOption>();
        public string BaseName = "";
        public bool Replace;
        public string NameFor(PrintOption option) { throw new NotImplementedException("PrinterJob.NameFor: [D]"); }
    }
}
