using System.Collections.Generic;
using System.Linq;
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

        /// <summary>The model, followed by the preset when the row makes a single printer with one.</summary>
        public string AutoName()
        {
            List<PrintOption> o = Options();
            return o.Count == 1 && o[0].Label.Length > 0 ? Device.ModelText + " " + o[0].Label : Device.ModelText;
        }

        public string Summary()
        {
            List<PrintOption> o = Options();
            if (o.Count == 1 && o[0].Label.Length == 0) return "드라이버 기본 설정으로 프린터 1개";
            return "프린터 " + o.Count + "개: " + string.Join(", ", o.Select(x => x.Label).ToArray());
        }

        public List<string> PrinterNames()
        {
            PrinterJob job = BuildJob(null);
            return job.Options.Select(job.NameFor).ToList();
        }

        public PrinterJob BuildJob(string defaultName)
        {
            PrinterJob job = new PrinterJob { Driver = Driver, BaseName = (Name ?? "").Trim(), Ip = Device.Ip, Options = Options() };
            if (defaultName != null && job.Options.Select(job.NameFor).Contains(defaultName)) job.DefaultName = defaultName;
            return job;
        }

        // Every chosen colour with every chosen side; a dimension with nothing chosen keeps the driver's
        // default, so a row with no chip at all is one printer with the driver's defaults.
        List<PrintOption> Options()
        {
            List<short> colors = new List<short>(), sides = new List<short>();
            if (Mono) colors.Add(1);
            if (ColorSel) colors.Add(2);
            if (colors.Count == 0) colors.Add(0);
            if (Simplex) sides.Add(1);
            if (Duplex) sides.Add((short)(ShortEdge ? 3 : 2));
            if (sides.Count == 0) sides.Add(0);
            return colors.SelectMany(c => sides.Select(d => new PrintOption { Color = c, Duplex = d })).ToList();
        }
    }
}
