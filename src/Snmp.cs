using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PrinterSetup
{
    /// <summary>SNMP v1/v2c GET and this PC's own addresses.</summary>
    static class Snmp
    {
        /// <summary>IPv4 addresses of this PC's working network interfaces, loopback left out.</summary>
        public static List<string> LocalAddresses()
        {
            List<string> list = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)
                            && !list.Contains(a.Address.ToString()))
                            list.Add(a.Address.ToString());
                }
            }
            catch (NetworkInformationException) { }
            return list;
        }

        /// <summary>The first three parts of this PC's address with the trailing dot ("192.168.0."), the form the range box shows.</summary>
        public static string LocalPrefix()
        {
            List<string> all = LocalAddresses();
            if (all.Count == 0) return "";
            string ip = all[0];
            return ip.Substring(0, ip.LastIndexOf('.') + 1);
        }

        public static List<IPAddress> RangeTargets(string text) { throw new NotImplementedException("Snmp.RangeTargets: [B]"); }
        public static List<IPAddress> LocalTargets() { throw new NotImplementedException("Snmp.LocalTargets: [B]"); }
        public static DeviceInfo Query(string ip, string community) { throw new NotImplementedException("Snmp.Query: [B]"); }
        public static Dictionary<string, DeviceInfo> Scan(List<IPAddress> targets, string community, int timeoutMs, int retries) { throw new NotImplementedException("Snmp.Scan: [B]"); }
        public static bool LooksLikePrinter(DeviceInfo device) { throw new NotImplementedException("Snmp.LooksLikePrinter: [B]"); }
        public static byte[] BuildGet(string community, int requestId, string oid) { throw new NotImplementedException("Snmp.BuildGet: [B]"); }
        public static bool TryParse(byte[] data, int length, out int requestId, out string value) { throw new NotImplementedException("Snmp.TryParse: [B]"); }
    }
}
