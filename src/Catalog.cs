using System;

namespace PrinterSetup
{
    class Catalog
    {
        public string ServerUrl { get { throw new NotImplementedException("Catalog.ServerUrl: [C]"); } }
        public static string MyArch { get { throw new NotImplementedException("Catalog.MyArch: [C]"); } }
        public DriverEntry Match(DeviceInfo device) { throw new NotImplementedException("Catalog.Match: [C]"); }
        public object PackageOf(string package) { throw new NotImplementedException("Catalog.PackageOf: [C]"); }
    }
}
