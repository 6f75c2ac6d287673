using System.Collections.Generic;

namespace PrinterSetup
{
    /// <summary>
    /// One printer of a job: the DEVMODE values written into its defaults, 0 leaving the driver's default.
    /// Color: 1 DMCOLOR_MONOCHROME, 2 DMCOLOR_COLOR. Duplex: 1 DMDUP_SIMPLEX, 2 DMDUP_VERTICAL (long edge),
    /// 3 DMDUP_HORIZONTAL (short edge).
    /// </summary>
    class PrintOption
    {
        public short Color, Duplex;

        public string Label
        {
            get
            {
                string c = Color == 1 ? "흑백" : Color == 2 ? "컬러" : "";
                string d = Duplex == 1 ? "단면" : Duplex == 2 ? "양면" : Duplex == 3 ? "양면(짧은 쪽)" : "";
                return (c + " " + d).Trim();
            }
        }
    }

    /// <summary>What one row installs: the driver, the device's port and one printer per option.</summary>
    class PrinterJob
    {
        public DriverEntry Driver;
        public List<PrintOption> Options = new List<PrintOption>();
        public string BaseName = "", Ip = "";
        public bool Replace;
        /// <summary>The default printer's name when it is one of this job's printers, else null.</summary>
        public string DefaultName;

        // A single printer takes the row's name as it is; several are told apart by their option.
        public string NameFor(PrintOption option)
        {
            return Options.Count > 1 ? BaseName + " " + option.Label : BaseName;
        }
    }
}
