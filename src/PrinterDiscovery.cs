using System;
using System.Collections.Generic;
using System.Net;

namespace PrinterSetup
{
    static class PrinterDiscovery
    {
        public static List<DeviceInfo> Scan(List<IPAddress> targets, Catalog catalog) { throw new NotImplementedException("PrinterDiscovery.Scan: [B]"); }
    }
}
