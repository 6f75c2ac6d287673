using System;
using System.Collections.Generic;
using System.Linq;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    public class CanonTests : IDisposable
    {
        const string Ip = "127.0.0.50";
        /// <summary>
        /// Each test gets a fresh device, started here and stopped in Dispose, so the book starts
        /// empty.
        /// </summary>
        readonly CanonRemoteUi _device = new CanonRemoteUi(Ip, "iR-ADV C3326", false);
        readonly List<string> _log = new List<string>();
        public CanonTests() { _device.Start(); }
        public void Dispose() { _device.Stop(); }

        [Fact]
        public void SmbAddsAnEntryAndTheSecondRunUpdatesIt()
        {
            // A same-named e-mail entry is not an SMB entry: it stays as it is.
            CanonAddressBook.RegisterEmail(Ip, "홍길동", "hong@example.com", _log.Add);
            // The result is "Canon " followed by the model the device reports.
            Assert.Equal("Canon iR-ADV C3326", CanonAddressBook.RegisterSmb(Ip, "홍길동", "PC-1", "scan", "scan", "pw1", _log.Add, null));
            // The same name with a new host and folder updates the SMB entry, so the book keeps
            // two entries: the e-mail one and the SMB one.
            CanonAddressBook.RegisterSmb(Ip, "홍길동", "10.77.0.1", "scan2", "scan", "pw2", _log.Add, null);
            Assert.Equal(2, _device.Book.Count);
            var smb = _device.Book.Values.Single(e => e.Type == "smb").Values;
            Assert.Equal(new[] { "홍길동", "10.77.0.1", "scan2", "pw2" }, new[] { smb["nm"], smb["host"], smb["path"], smb["pass"] });
            Assert.Equal("hong@example.com", _device.Book.Values.Single(e => e.Type == "email").Values["mail"]);
        }

        [Fact]
        public void TwoSameNamedSmbEntriesAreLeftAlone()
        {
            CanonAddressBook.RegisterSmb(Ip, "스캔", "PC-1", "scan", "scan", "pw", _log.Add, null);
            // Entry 1 is also put under key 7, giving two SMB entries with one name. The run must
            // refuse and leave key 1's host as PC-1.
            _device.Book[7] = _device.Book[1];
            var ex = Assert.Throws<InvalidOperationException>(() => CanonAddressBook.RegisterSmb(Ip, "스캔", "PC-2", "scan", "scan", "pw", _log.Add, null));
            Assert.Contains("여러 개", ex.Message);
            Assert.Equal("PC-1", _device.Book[1].Values["host"]);
        }

        [Fact]
        public void FtpRegistersTheFtpEntry()
        {
            // The device keeps the port as text, so 2121 is read back as "2121".
            Assert.Equal("Canon iR-ADV C3326", CanonAddressBook.RegisterFtp(Ip, "홍길동", "PC-1", 2121, "/", "scan", "pw", _log.Add));
            var ftp = _device.Book.Values.Single();
            Assert.Equal(new[] { "ftp", "PC-1", "2121", "/" }, new[] { ftp.Type, ftp.Values["host"], ftp.Values["port"], ftp.Values["path"] });
        }

        [Fact]
        public void ValueTheFormCannotTakeStopsBeforeSaving()
        {
            // A 256-character folder path is more than the form takes. The run must throw with a
            // message about the folder path and leave the book empty.
            var ex = Assert.Throws<InvalidOperationException>(() => CanonAddressBook.RegisterSmb(Ip, "홍길동", "PC-1", new string('s', 256), "scan", "pw", _log.Add, null));
            Assert.Contains("폴더 경로", ex.Message);
            Assert.Empty(_device.Book);
        }

        /// <summary>
        /// The code is the C plus four digits: the /P and the trailing i are dropped, while a
        /// five-digit run (C33260) gives no code. C5535 gets a code but is not supported. Only the
        /// DX model is a compatibility model, and non-Canon or null input gives false, false and
        /// "".
        /// </summary>
        [Theory]
        [InlineData("Canon iR-ADV C3326 /P", true, false, "C3326")]
        [InlineData("iR-ADV C3330i", true, false, "C3330")]
        [InlineData("Canon iR-ADV DX C3826", true, true, "C3826")]
        [InlineData("Canon imageRUNNER ADVANCE C3725", true, false, "C3725")]
        [InlineData("Canon iR-ADV C5535", false, false, "C5535")]
        [InlineData("Canon iR-ADV C33260", false, false, "")]
        [InlineData("FUJIFILM Apeos C3530", false, false, "")]
        [InlineData(null, false, false, "")]
        public void ModelRules(string model, bool supported, bool compatibility, string code)
        {
            Assert.Equal(new object[] { supported, compatibility, code },
                new object[] { CanonAddressBook.IsSupported(model), CanonAddressBook.IsCompatibility(model), CanonAddressBook.ModelCode(model) });
        }

        /// <summary>
        /// The rows check that entities are decoded, that data-name and text inside another
        /// attribute's quotes don't count, that attribute names match regardless of case, and that
        /// a missing attribute gives "".
        /// </summary>
        [Theory]
        [InlineData("<input type=hidden name='a' value=\"x&amp;y\">", "value", "x&y")]
        [InlineData("<input data-name=\"q\" value=\"name=z\" NAME=n>", "name", "n")]
        [InlineData("<input disabled name=\"n\">", "type", "")]
        public void AttributeReadsTheTagsOwnAttribute(string tag, string name, string value)
        {
            Assert.Equal(value, CanonAddressBook.Attribute(tag, name));
        }

        /// <summary>
        /// The ids come back in the checkboxes' order (2,1 stays 2,1). A checkbox value without
        /// exactly one row of that key, or a name that is not a string, makes the whole read fail.
        /// </summary>
        [Theory]
        [InlineData("{'1':{nm:'A&amp;B'},'3':{nm:'x',ot:'A&B'}}", "1,3", "A&B", "1,3")]
        [InlineData("[{id:1,nm:'A'},{id:2,nm:'A'}]", "2,1", "A", "2,1")]
        [InlineData("{'1':{nm:'A'}}", "1,2", "A", null)]
        [InlineData("{'7':{nm:'A'},'007':{nm:'B'}}", "7", "A", null)]
        [InlineData("{'1':{nm:5}}", "1", "A", null)]
        [InlineData("{'1':{nm:'A'},'2':{nm:'A'}}", "1,01", "A", null)]
        public void CandidatesFollowTheEntryList(string rows, string entries, string name, string expected)
        {
            string html = "var adrsList = " + rows + ";" + string.Concat(entries.Split(',').Select(i => "<input type=\"checkbox\" name=\"AIDX\" value=\"" + i + "\">"));
            List<string> ids;
            bool ok = CanonListIndex.Candidates(html, name, out ids);
            Assert.Equal(expected, ok ? string.Join(",", ids) : null);
        }

        /// <summary>
        /// Only row '11' is read, as the test name calls it the one-touch book. A count of 1001 is
        /// rejected like a missing row.
        /// </summary>
        [Theory]
        [InlineData("var AdrsBookList = {'11':{AdrsNum:4}};", 4)]
        [InlineData("var AdrsBookList = {'1':{AdrsNum:4}};", -1)]
        [InlineData("var AdrsBookList = {'11':{AdrsNum:1001}};", -1)]
        public void CountReadsTheOneTouchBook(string html, int expected)
        {
            int count;
            Assert.Equal(expected, CanonListIndex.Count(html, out count) ? count : -1);
        }
    }

    public class CanonCompatibilityTests : IDisposable
    {
        const string Ip = "127.0.0.51";
        readonly CanonRemoteUi _device = new CanonRemoteUi(Ip, "iR-ADV DX C3826", true);
        public CanonCompatibilityTests() { _device.Start(); }
        public void Dispose() { _device.Stop(); }

        [Fact]
        public void AdminLoginOpensTheBookAndPrepareSavesNothing()
        {
            // A wrong password is refused. So is a plain RegisterSmb run with null as its last
            // argument on this compatibility model.
            Assert.Throws<InvalidOperationException>(() => CanonAddressBook.Connect(Ip, "wrong", "Administrator"));
            Assert.Throws<InvalidOperationException>(() => CanonAddressBook.RegisterSmb(Ip, "홍길동", "PC-1", "scan", "scan", "pw", delegate { }, null));
            var client = CanonAddressBook.Connect(Ip, CanonRemoteUi.AdminPassword, "Administrator");
            Assert.Equal("C3826", CanonAddressBook.ModelCode(client.ModelName));
            // Prepare checks the values but stores nothing. It refuses a 33-character name.
            CanonSmbCompatibility.Prepare(client, "홍길동", "PC-1", "scan", "scan");
            Assert.Empty(_device.Book);
            Assert.Throws<InvalidOperationException>(() => CanonSmbCompatibility.Prepare(client, new string('a', 33), "PC-1", "scan", "scan"));
            // Only Register writes, and the password arrives unchanged in entry 1.
            CanonAddressBook.Register(client, "홍길동", "PC-1", "scan", "scan", "pw", delegate { }, false);
            Assert.Equal("pw", _device.Book[1].Values["pass"]);
        }
    }

    public class CanonNotCanonTests : IDisposable
    {
        class OtherWeb : Device
        {
            public OtherWeb() : base("127.0.0.52") { }
            protected override HttpResponse Handle(HttpRequest request) { return HttpResponse.Text("<html><head><title>Web Image Monitor</title></head></html>"); }
        }
        readonly Device _device = new OtherWeb().Start();
        public void Dispose() { _device.Stop(); }

        [Fact]
        public void AnotherWebInterfaceIsNotSupported()
        {
            // A web page with another title gives NotSupportedException, not the
            // InvalidOperationException of a refused Canon.
            Assert.Throws<NotSupportedException>(() => CanonAddressBook.Connect("127.0.0.52", null, "Administrator"));
        }
    }
}
