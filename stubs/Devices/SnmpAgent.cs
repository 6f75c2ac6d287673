// Stand-in for a copier's SNMP agent: SNMP v1/v2c GET (community "public") on UDP 161 of the device's address,
// answered from the device's Mib. A v1 request for a missing OID gets noSuchName, a v2c one noSuchObject.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    class SnmpAgent
    {
        readonly IPAddress _address;
        readonly Dictionary<string, string> _mib;
        UdpClient _udp;

        public SnmpAgent(IPAddress address, Dictionary<string, string> mib) { _address = address; _mib = mib; }

        public void Start()
        {
            _udp = new UdpClient(new IPEndPoint(_address, 161));
            UdpClient udp = _udp;
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint peer = null;
                    byte[] request;
                    try { request = udp.Receive(ref peer); }
                    catch (SocketException) { if (udp.Client == null) return; continue; }
                    catch (ObjectDisposedException) { return; }
                    byte[] answer = Answer(request);
                    if (answer != null) try { udp.Send(answer, answer.Length, peer); } catch (SocketException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { if (_udp != null) _udp.Close(); }

        /// <summary>The GetResponse to a GetRequest, or null for anything else (wrong community, other PDUs, garbage).</summary>
        byte[] Answer(byte[] d)
        {
            try
            {
                int pos = 0;
                Enter(d, ref pos, 0x30);
                byte[] version = Take(d, ref pos, 0x02), community = Take(d, ref pos, 0x04);
                if (version.Length != 3 || version[2] > 1 || Encoding.ASCII.GetString(community, 2, community.Length - 2) != "public") return null;
                // Only a GetRequest (tag 0xA0) gets an answer in this stub. GetNext, GetBulk and
                // Set fail this check with a FormatException and get no reply at all, whereas a
                // standard SNMP agent answers each of them.
                Enter(d, ref pos, 0xA0);
                byte[] id = Take(d, ref pos, 0x02);
                Take(d, ref pos, 0x02); Take(d, ref pos, 0x02);
                int listEnd = Enter(d, ref pos, 0x30);
                var binds = new List<byte[]>();
                int status = 0, index = 0;
                while (pos < listEnd)
                {
                    Enter(d, ref pos, 0x30);
                    byte[] oid = Take(d, ref pos, 0x06);
                    Take(d, ref pos, d[pos]);
                    index++;
                    string value;
                    byte[] answer;
                    if (_mib.TryGetValue(OidText(oid), out value)) answer = Tlv(0x04, Encoding.UTF8.GetBytes(value));
                    else if (version[2] == 1) answer = new byte[] { 0x80, 0x00 };
                    else { if (status == 0) status = index; answer = new byte[] { 0x05, 0x00 }; }
                    binds.Add(Tlv(0x30, oid, answer));
                }
                // v1 error: noSuchName (2) with the index of the first missing OID.
                byte[] error = status == 0 ? new byte[] { 2, 1, 0, 2, 1, 0 } : new byte[] { 2, 1, 2, 2, 1, (byte)status };
                return Tlv(0x30, version, community, Tlv(0xA2, id, error, Tlv(0x30, binds.ToArray())));
            }
            catch (IndexOutOfRangeException) { return null; }
            catch (FormatException) { return null; }
        }

        static string OidText(byte[] tlv)
        {
            int pos = 0, end = Enter(tlv, ref pos, 0x06);
            var sb = new StringBuilder((tlv[pos] / 40) + "." + (tlv[pos] % 40));
            long n = 0;
            for (pos++; pos < end; pos++)
            {
                n = n * 128 + (tlv[pos] & 0x7F);
                if (tlv[pos] < 0x80) { sb.Append('.').Append(n); n = 0; }
            }
            return sb.ToString();
        }

        /// <summary>Steps into a TLV of the tag; returns where its contents end.</summary>
        static int Enter(byte[] d, ref int pos, int tag)
        {
            if (d[pos] != tag) throw new FormatException();
            int n = d[pos + 1];
            pos += 2;
            if (n > 0x80 && n <= 0x84) { int count = n - 0x80; n = 0; while (count-- > 0) n = n * 256 + d[pos++]; }
            else if (n >= 0x80) throw new FormatException();
            if (n < 0 || n > d.Length - pos) throw new FormatException();
            return pos + n;
        }

        /// <summary>The whole TLV (tag, length, contents), to echo it back as it came.</summary>
        static byte[] Take(byte[] d, ref int pos, int tag)
        {
            int start = pos, end = Enter(d, ref pos, tag);
            pos = end;
            var r = new byte[end - start];
            Array.Copy(d, start, r, 0, r.Length);
            return r;
        }

        static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var body = new List<byte>();
            foreach (byte[] p in parts) body.AddRange(p);
            var r = new List<byte> { tag };
            if (body.Count < 0x80) r.Add((byte)body.Count);
            else if (body.Count < 0x100) { r.Add(0x81); r.Add((byte)body.Count); }
            else { r.Add(0x82); r.Add((byte)(body.Count >> 8)); r.Add((byte)body.Count); }
            r.AddRange(body);
            return r.ToArray();
        }
    }
}
