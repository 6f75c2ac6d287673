using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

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

        /// <summary>
        /// The addresses a range text names: "192.168.0." (the form the range box shows) or "192.168.0.*" for .1 to .254,
        /// "192.168.0.53" for one address, "192.168.0.10-60" for a run of them. Anything else gives an empty list.
        /// </summary>
        public static List<IPAddress> RangeTargets(string text)
        {
            List<IPAddress> list = new List<IPAddress>();
            Match m = Regex.Match((text ?? "").Trim(), @"^([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.(?:\*?|([0-9]{1,3})(?:-([0-9]{1,3}))?)$");
            if (!m.Success) return list;
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), c = int.Parse(m.Groups[3].Value), from = 1, to = 254;
            if (m.Groups[4].Success) from = to = int.Parse(m.Groups[4].Value);
            if (m.Groups[5].Success) to = int.Parse(m.Groups[5].Value);
            if (a > 255 || b > 255 || c > 255 || to > 255 || from > to) return list;
            for (int d = from; d <= to; d++) list.Add(new IPAddress(new byte[] { (byte)a, (byte)b, (byte)c, (byte)d }));
            return list;
        }

        /// <summary>.1 to .254 of every /24 this PC has an address in.</summary>
        public static List<IPAddress> LocalTargets()
        {
            List<IPAddress> list = new List<IPAddress>();
            List<string> seen = new List<string>();
            foreach (string ip in LocalAddresses())
            {
                string prefix = ip.Substring(0, ip.LastIndexOf('.') + 1);
                if (seen.Contains(prefix)) continue;
                seen.Add(prefix);
                list.AddRange(RangeTargets(prefix));
            }
            return list;
        }

        /// <summary>One device, asked twice at most (about 3 s when nothing answers); null when it does not answer.</summary>
        public static DeviceInfo Query(string ip, string community)
        {
            foreach (DeviceInfo d in Scan(new List<IPAddress> { IPAddress.Parse(ip) }, community, 1500, 1).Values) return d;
            return null;
        }

        const string SysDescrOid = "1.3.6.1.2.1.1.1.0", HrDescrOid = "1.3.6.1.2.1.25.3.2.1.3.1";

        /// <summary>
        /// Asks every target for sysDescr at once over one socket, and each that answers for hrDeviceDescr; waits up to
        /// timeoutMs per round and sends again what is still unanswered, retries times. Devices that answered are
        /// returned by IP.
        /// </summary>
        public static Dictionary<string, DeviceInfo> Scan(List<IPAddress> targets, string community, int timeoutMs, int retries)
        {
            Dictionary<string, DeviceInfo> found = new Dictionary<string, DeviceInfo>();
            // The request id names the target and the value asked for: target index * 2, + 1 for hrDeviceDescr.
            HashSet<int> open = new HashSet<int>();
            for (int i = 0; i < targets.Count; i++) open.Add(i * 2);
            using (UdpClient udp = new UdpClient(0))
            {
                // Requests to absent hosts wait in the ARP queue on the socket's send buffer; a small buffer would
                // make a /24 sweep block.
                udp.Client.SendBufferSize = 1 << 20;
                Action<int> send = delegate(int id)
                {
                    byte[] request = BuildGet(community, id, id % 2 == 0 ? SysDescrOid : HrDescrOid);
                    try { udp.Send(request, request.Length, new IPEndPoint(targets[id / 2], 161)); }
                    catch (SocketException) { }
                };
                for (int round = 0; round <= retries && open.Count > 0; round++)
                {
                    DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    foreach (int id in new List<int>(open)) send(id);
                    while (open.Count > 0)
                    {
                        int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0 || !udp.Client.Poll(left * 1000, SelectMode.SelectRead)) break;
                        IPEndPoint peer = null;
                        byte[] data;
                        // Windows reports an ICMP port-unreachable for an earlier send as a failed receive.
                        try { data = udp.Receive(ref peer); }
                        catch (SocketException) { continue; }
                        int rid; string value;
                        if (!TryParse(data, data.Length, out rid, out value) || !open.Contains(rid) || !peer.Address.Equals(targets[rid / 2])) continue;
                        open.Remove(rid);
                        string ip = targets[rid / 2].ToString();
                        DeviceInfo d;
                        if (!found.TryGetValue(ip, out d)) found[ip] = d = new DeviceInfo { Ip = ip };
                        value = (value ?? "").Replace("\0", "").Trim();
                        if (rid % 2 == 1) d.HrDescr = value;
                        else { d.SysDescr = value; open.Add(rid + 1); send(rid + 1); }
                    }
                }
            }
            foreach (DeviceInfo d in found.Values) d.KnownModel = Known.Match(d.SysDescr + " " + d.HrDescr).Value;
            return found;
        }

        // KnownModel comes from here: the maker and model code of the copier families this program's vendor code
        // handles, as they stand in sysDescr / hrDeviceDescr (no one OID carries a bare model name on all of them).
        static readonly Regex Known = new Regex(@"\b(?:SINDOH\s+[A-Z]+\d+\w*|(?:KONICA MINOLTA\s+)?bizhub\s+\w+"
            + @"|(?:Canon\s+)?(?:iR-ADV\s+(?:DX\s+)?\w+|MF\d{3}\w*|GX\d{4})|(?:KYOCERA\s+)?(?:ECOSYS|TASKalfa)\s+\w+"
            + @"|(?:FUJIFILM\s+)?Apeos\w*(?:-\w+)?\s+\w+)", RegexOptions.IgnoreCase);

        // Printers name their maker or a printing word; routers, NAS boxes and PCs that also answer SNMP do not.
        static readonly Regex PrinterWords = new Regex(@"print|copier|\bMFP\b|laser|SINDOH|신도리코|KONICA|bizhub|Canon|KYOCERA"
            + @"|ECOSYS|TASKalfa|Xerox|FUJIFILM|Apeos|RICOH|SHARP|TOSHIBA|e-STUDIO|Brother|EPSON|Lexmark|Samsung|\bOKI\b|\bHP\b",
            RegexOptions.IgnoreCase);

        public static bool LooksLikePrinter(DeviceInfo device)
        {
            return device.KnownModel.Length > 0 || PrinterWords.IsMatch(device.Combined);
        }

        /// <summary>An SNMP v1 GetRequest for one OID.</summary>
        public static byte[] BuildGet(string community, int requestId, string oid)
        {
            string[] parts = oid.Split('.');
            List<byte> code = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
            for (int i = 2; i < parts.Length; i++)
            {
                uint n = uint.Parse(parts[i]);
                // Base 128, high bit set on every byte but the last.
                List<byte> sub = new List<byte> { (byte)(n & 0x7F) };
                for (n >>= 7; n > 0; n >>= 7) sub.Insert(0, (byte)(0x80 | (n & 0x7F)));
                code.AddRange(sub);
            }
            byte[] varbind = Tlv(0x30, Tlv(0x30, Tlv(0x06, code.ToArray()), new byte[] { 0x05, 0x00 }));
            return Tlv(0x30, Int(0), Tlv(0x04, Encoding.ASCII.GetBytes(community)),
                Tlv(0xA0, Int(requestId), Int(0), Int(0), varbind));
        }

        static byte[] Int(int value)
        {
            byte[] b = BitConverter.GetBytes(value);
            Array.Reverse(b);
            // Two's complement, shortest form: drop a leading byte that only repeats the sign of the next.
            int skip = 0;
            while (skip < 3 && ((b[skip] == 0 && b[skip + 1] < 0x80) || (b[skip] == 0xFF && b[skip + 1] >= 0x80))) skip++;
            byte[] r = new byte[4 - skip];
            Array.Copy(b, skip, r, 0, r.Length);
            return Tlv(0x02, r);
        }

        static byte[] Tlv(byte tag, params byte[][] parts)
        {
            List<byte> body = new List<byte>();
            foreach (byte[] p in parts) body.AddRange(p);
            List<byte> head = new List<byte> { tag };
            if (body.Count < 0x80) head.Add((byte)body.Count);
            else
            {
                List<byte> len = new List<byte>();
                for (int n = body.Count; n > 0; n >>= 8) len.Insert(0, (byte)n);
                head.Add((byte)(0x80 | len.Count));
                head.AddRange(len);
            }
            head.AddRange(body);
            return head.ToArray();
        }

        /// <summary>
        /// Reads a GetResponse (v1 or v2c) with one value. True when it is one; value is the text of an OCTET STRING, else null
        /// (an error status, a v2c exception such as noSuchObject, or a value of another type).
        /// </summary>
        public static bool TryParse(byte[] data, int length, out int requestId, out string value)
        {
            requestId = 0; value = null;
            try
            {
                int pos = 0;
                Enter(data, ref pos, length, 0x30);
                long version = Number(data, ref pos, length);
                int end = Enter(data, ref pos, length, 0x04);
                pos = end;
                end = Enter(data, ref pos, length, 0xA2);
                long id = Number(data, ref pos, end), status = Number(data, ref pos, end);
                Number(data, ref pos, end);
                Enter(data, ref pos, end, 0x30);
                Enter(data, ref pos, end, 0x30);
                pos = Enter(data, ref pos, end, 0x06);
                int tag = data[pos];
                int valueEnd = Enter(data, ref pos, end, tag);
                if (version < 0 || version > 1 || id < int.MinValue || id > int.MaxValue) return false;
                requestId = (int)id;
                if (status != 0) return true;
                // Every value the program asks for is text (descriptions, serial number).
                if (tag == 0x04) value = Encoding.UTF8.GetString(data, pos, valueEnd - pos);
                return true;
            }
            catch (IndexOutOfRangeException) { return false; }
            catch (FormatException) { return false; }
        }

        /// <summary>Steps into a TLV of the given tag and returns where its contents end (no further than limit).</summary>
        static int Enter(byte[] data, ref int pos, int limit, int tag)
        {
            if (pos >= limit || data[pos] != tag) throw new FormatException();
            int n = data[pos + 1];
            pos += 2;
            if (n > 0x80 && n <= 0x84)
            {
                int count = n - 0x80;
                n = 0;
                for (int i = 0; i < count; i++) n = n * 256 + data[pos++];
            }
            else if (n == 0x80 || n > 0x84) throw new FormatException();
            if (n < 0 || n > limit - pos) throw new FormatException();
            return pos + n;
        }

        static long Number(byte[] data, ref int pos, int limit)
        {
            int end = Enter(data, ref pos, limit, 0x02);
            if (end == pos || end - pos > 8) throw new FormatException();
            long n = (sbyte)data[pos];
            for (int i = pos + 1; i < end; i++) n = n * 256 + data[i];
            pos = end;
            return n;
        }
    }
}
