using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>One row of the install screen.</summary>
    class DeviceSetup
    {
        public DeviceInfo Device;
        public string Name;
        public bool NameEdited, DriverManual, NeedsDriverFetch;
        public ListViewItem Item;
        public DriverEntry Driver;
        public bool Mono, ColorSel, Simplex, Duplex, ShortEdge;
        public string AutoName() { throw new NotImplementedException("DeviceSetup.AutoName: [D]"); }
        public string Summary() { throw new NotImplementedException("DeviceSetup.Summary: [D]"); }
        public List<string> PrinterNames() { throw new NotImplementedException("DeviceSetup.PrinterNames: [D]"); }
        public PrinterJob BuildJob(string defaultName) { throw new NotImplementedException("DeviceSetup.BuildJob: [D]"); }
    }
}
