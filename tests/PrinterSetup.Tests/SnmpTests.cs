using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrinterSetup.Tests
{
    public class SnmpTests
    {
        /// <summary>
        /// Nothing answers on Silent, so queries to it must time out.
        /// </summary>
        const string Addr = "127.0.0.10", Silent = "127.0.0.19";

        // A device with MIB values only, no web interface.
        class Copier : Devices.Device
        {
            public Copier(string sysDescr, string hrDescr, string serial = "ABCD12345") : base(Addr)
            {
                Mib["1.3.6.1.2.1.1.1.0"] = sysDescr;
                // The host-resources description is optional, so the model must then come from
                // sysDescr alone.
                if (hrDescr != null) Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = hrDescr;
                Mib[CanonGxSmb.SerialOid] = serial;
            }
            /// <summary>
            /// There is no web interface, so the model can only come from SNMP.
            /// </summary>
            protected override bool Http { get { return false; } }
        }

        /// <summary>
        /// The model is cut at " /P", ';' or a line break and drops "series". Descriptions that are
        /// not printers are not listed.
        /// </summary>
        [Theory]
        [InlineData("KYOCERA Document Solutions Printing System", "ECOSYS M6630cidn", "ECOSYS M6630cidn")]
        [InlineData("Canon iR-ADV DX C3826 /P", null, "Canon iR-ADV DX C3826")]
        [InlineData("Canon GX7000 series /P", "Canon GX7000 series", "Canon GX7000")]
        [InlineData("FUJIFILM Apeos C3060; System 1.0.5", null, "FUJIFILM Apeos C3060")]
        [InlineData("SINDOH D450", "SINDOH D450", "SINDOH D450")]
        [InlineData("ACME Office Printer 9\r\nFirmware 2.1", null, "ACME Office Printer 9")]
        [InlineData("Linux nas 5.10.0 x86_64", null, null)]
        public void ScanOfTheRangeListsPrintersWithTheirModel(string sysDescr, string hrDescr, string model)
        {
            Devices.Device d = new Copier(sysDescr, hrDescr).Start();
            try
            {
                var found = PrinterDiscovery.Scan(Snmp.RangeTargets(Addr), null);
                if (model == null) { Assert.Empty(found); return; }
                DeviceInfo dev = Assert.Single(found);
                Assert.Equal(Addr, dev.Ip);
                Assert.Equal(model, dev.ModelText);
            }
            finally { d.Stop(); }
        }

        [Fact]
        public void QueryOfASilentAddressIsNullWithinSeconds()
        {
            var watch = Stopwatch.StartNew();
            Assert.Null(Snmp.Query(Silent, "public"));
            // A silent address must give up in well under 5 seconds.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }

        // As CanonGxSmb.ReadSerial asks: long values make every enclosing length long-form.
        [Theory]
        [InlineData(0, 9)]
        [InlineData(128, 200)]
        [InlineData(int.MaxValue, 300)]
        [InlineData(-1, 9)]
        [InlineData(-129, 200)]
        [InlineData(int.MinValue, 300)]
        public void RequestIdAndValueComeBackWhole(int id, int length)
        {
            // Lengths 200 and 300 need long-form lengths; 9 fits the short form.
            string serial = new string('A', length);
            Devices.Device d = new Copier("Canon GX7000 series", null, serial).Start();
            try
            {
                using (var u = new UdpClient())
                {
                    u.Client.ReceiveTimeout = 3000;
                    u.Connect(IPAddress.Parse(Addr), 161);
                    byte[] req = Snmp.BuildGet("public", id, CanonGxSmb.SerialOid);
                    u.Send(req, req.Length);
                    var peer = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = u.Receive(ref peer);
                    int rid; string value;
                    Assert.True(Snmp.TryParse(data, data.Length, out rid, out value));
                    Assert.Equal(id, rid);
                    Assert.Equal(serial, value);
                    // A reply one byte short must be rejected, not read as a partial value.
                    Assert.False(Snmp.TryParse(data, data.Length - 1, out rid, out value));
                }
            }
            finally { d.Stop(); }
        }

        // The responder turns each request into a response with no values; with another request id it is not the answer.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AResponseCountsOnlyWithItsOwnRequestId(bool otherId, bool answered)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Addr), 161));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var peer = new IPEndPoint(IPAddress.Any, 0);
                        byte[] r = udp.Receive(ref peer);
                        // 30 len 02 01 00 04 06 "public" A0 len 02 01 <id>
                        r[13] = 0xA2;
                        // The offsets above hold only for one-byte lengths and a one-byte id.
                        // Adding 8 makes the id another one.
                        if (otherId) r[17] += 8;
                        udp.Send(r, r.Length, peer);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            // A response carrying a different id is ignored, like silence.
            try { Assert.Equal(answered, Snmp.Query(Addr, "public") != null); }
            finally { udp.Close(); }
        }

        /// <summary>
        /// The hint form "a.b.c." or "a.b.c.*" gives .1 to .254, after trimming. A dash range is
        /// inclusive. Reversed ranges, octets over 255, CIDR and partial addresses give an empty
        /// list.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.", 254, "192.168.0.1", "192.168.0.254")]
        [InlineData(" 10.77.0.* ", 254, "10.77.0.1", "10.77.0.254")]
        [InlineData("192.168.0.53", 1, "192.168.0.53", "192.168.0.53")]
        [InlineData("192.168.0.10-20", 11, "192.168.0.10", "192.168.0.20")]
        [InlineData("192.168.0", 0, null, null)]
        [InlineData("192.168.0.20-10", 0, null, null)]
        [InlineData("192.168.256.", 0, null, null)]
        [InlineData("192.168.0.1-300", 0, null, null)]
        [InlineData("192.168.0.0/24", 0, null, null)]
        [InlineData("10.1", 0, null, null)]
        [InlineData("", 0, null, null)]
        public void RangeTargetsTakesTheHintFormAndFullForms(string text, int count, string first, string last)
        {
            var list = Snmp.RangeTargets(text);
            Assert.Equal(count, list.Count);
            if (count == 0) return;
            Assert.Equal(first, list[0].ToString());
            Assert.Equal(last, list[count - 1].ToString());
        }
    }
}
