using System;

namespace PrinterSetup
{
    /// <summary>What SNMP told about one device.</summary>
    class DeviceInfo
    {
        public string Ip = "", SysDescr = "", HrDescr = "", KnownModel = "";
        public string Combined { get { throw new NotImplementedException("DeviceInfo.Combined: [B]"); } }
        public string ModelText { get { throw new NotImplementedException("DeviceInfo.ModelText: [B]"); } }
    }
}
