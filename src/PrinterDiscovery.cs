using System.Collections.Generic;
using System.Net;

namespace PrinterSetup
{
    static class PrinterDiscovery
    {
        /// <summary>
        /// The install screen's sweep: the devices among those that answer SNMP that look like printers or that the
        /// catalog has a driver for, in the order of the range.
        /// </summary>
        public static List<DeviceInfo> Scan(List<IPAddress> targets, Catalog catalog)
        {
            List<DeviceInfo> list = new List<DeviceInfo>();
            // 2.5 s per round, sent four times at most: the "about 10 seconds" the screen announces.
            Dictionary<string, DeviceInfo> found = Snmp.Scan(targets, Settings.SnmpCommunity, 2500, 3);
            foreach (IPAddress ip in targets)
            {
                DeviceInfo d;
                if (found.TryGetValue(ip.ToString(), out d)
                    && (Snmp.LooksLikePrinter(d) || (catalog != null && catalog.Match(d) != null))) list.Add(d);
            }
            return list;
        }
    }
}
