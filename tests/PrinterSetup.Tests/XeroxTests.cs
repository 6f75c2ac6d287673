using System;
using System.Linq;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    public class ApeosFixture : IDisposable
    {
        internal readonly Apeos Device = (Apeos)new Apeos("127.0.0.80").Start();
        public void Dispose() { Device.Stop(); }
    }

    public class XeroxTests : IClassFixture<ApeosFixture>
    {
        const string Ip = "127.0.0.80";
        readonly Apeos _device;
        public XeroxTests(ApeosFixture f) { _device = f.Device; }

        [Fact]
        public void SmbRegistrationIsSavedThenTheSameNameIsRefused()
        {
            Assert.Equal("후지필름(제록스) SMB", XeroxAddressBook.RegisterSmb(Ip, "스캔 PC", "PC01", "Scan", "scan", "pw", true, s => { }));
            var e = Assert.Throws<InvalidOperationException>(() =>
                XeroxAddressBook.RegisterSmb(Ip, "스캔 PC", "PC02", "Scan", "scan", "pw", false, s => { }));
            Assert.Contains("이미 있어요", e.Message);
            // An empty password may also come as null.
            Assert.Equal("후지필름(제록스) SMB", XeroxAddressBook.RegisterSmb(Ip, "암호 없는 PC", "PC03", "Scan", "scan", null, false, s => { }));
        }

        [Fact]
        public void FtpRegistrationStoresPort21AsZero()
        {
            // Port 21 is stored as "0" on the device.
            Assert.Equal("후지필름(제록스) FTP", XeroxAddressBook.RegisterFtp(Ip, "ftp-pc", "10.0.0.5", 21, "/scan", "ftpuser", "", false, s => { }));
            lock (_device.Book) Assert.Equal("0", _device.Book.Single(b => b.Name == "ftp-pc").Port);
        }

        [Fact]
        public void SaveTheDeviceRefusesIsReportedFromItsFault()
        {
            // The book is filled to Capacity so the save fails. The fillers are removed afterwards
            // so later tests still have room.
            lock (_device.Book)
                while (_device.Book.Count < Apeos.Capacity) _device.Book.Add(new Apeos.Entry { Name = "filler" });
            try
            {
                // Throws requires the exact Exception type, and the message comes from the
                // device's fault.
                var e = Assert.Throws<Exception>(() => XeroxAddressBook.RegisterSmb(Ip, "full", "PC01", "Scan", "scan", "", false, s => { }));
                Assert.Contains("거부했어요", e.Message);
            }
            finally { lock (_device.Book) _device.Book.RemoveAll(b => b.Name == "filler"); }
        }
    }
}
