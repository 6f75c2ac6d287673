using System;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>What SNMP told about one device.</summary>
    class DeviceInfo
    {
        public string Ip = "", SysDescr = "", HrDescr = "", KnownModel = "";

        /// <summary>Every text the device gave, for the vendor checks that look for a model anywhere in it.</summary>
        public string Combined
        {
            get
            {
                string all = SysDescr;
                // hrDeviceDescr often repeats sysDescr; it is added only when it tells something more.
                if (HrDescr.Length > 0 && all.IndexOf(HrDescr, StringComparison.OrdinalIgnoreCase) < 0) all += " " + HrDescr;
                if (KnownModel.Length > 0 && all.IndexOf(KnownModel, StringComparison.OrdinalIgnoreCase) < 0) all += " " + KnownModel;
                return all.Trim();
            }
        }

        /// <summary>
        /// The model line the screens show, in the order InstallView's driver request also uses: the known model,
        /// then hrDeviceDescr, then the first line of sysDescr (which often carries firmware text after it).
        /// </summary>
        public string ModelText
        {
            get
            {
                if (KnownModel.Length > 0) return KnownModel;
                if (HrDescr.Length > 0) return HrDescr;
                string first = Regex.Split(SysDescr, "[\r\n;]")[0].Trim();
                return first.Length > 0 ? first : "알 수 없는 장치";
            }
        }
    }
}
