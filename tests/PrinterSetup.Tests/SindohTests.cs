using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    // Sindoh D450 stand-in on 127.0.0.41 (its SMB port 445 doubles as the PC's for the connection test).
    public class SindohDTests : IDisposable
    {
        const string Ip = "127.0.0.41";
        /// <summary>
        /// Each test gets a fresh D450 on its own loopback address and Dispose stops it, so nothing
        /// one test registers is seen by the next.
        /// </summary>
        readonly Device _d = new D450(Ip).Start();
        static readonly Action<string> Log = s => { };
        public void Dispose() { _d.Stop(); }

        [Fact]
        public void SmbRegistrationIsReadBackThenTheSameNameIsRefused()
        {
            // The call returns the model the copier reports. A second call with the same entry
            // name is refused even though the host differs.
            Assert.Equal("SINDOH D450", CopierAbbr.RegisterSmb(Ip, "홍길동", "PC-1", "scan", "scan", "pw1234", Log, true));
            var ex = Assert.Throws<InvalidOperationException>(() => CopierAbbr.RegisterSmb(Ip, "홍길동", "PC-2", "scan", "scan", "pw1234", Log, true));
            Assert.Contains("이미 있어요", ex.Message);
            // The stored host and folder are compared without regard to case, so "pc-1" and "SCAN"
            // still match. Null means no mismatch.
            Assert.Null(CopierAbbr.CheckStoredSmb(Ip, "pc-1", "SCAN", "scan", Log));
        }

        [Fact]
        public void FtpAndEmailEntriesAreRegistered()
        {
            Assert.Equal("SINDOH D450", CopierAbbr.RegisterDSeriesFtp(Ip, "FTP 스캔", "PC-1", 2121, "/", "scan", "pw", true, Log));
            Assert.Equal("SINDOH D450", CopierAbbr.RegisterDSeriesEmail(Ip, "메일", "scan@example.com", false, Log));
            // The N500 form is not the D series' one.
            Assert.Contains("지원하지 않아요", Assert.Throws<InvalidOperationException>(() => CopierAbbr.RegisterN500Email(Ip, "메일2", "a@example.com", true, Log)).Message);
        }

        [Fact]
        public void BoxesTakeTheFirstFreeNumber()
        {
            string model;
            Assert.Equal("1", CopierAbbr.CreateDSeriesBox(Ip, "스캔함", "", Log, out model));
            Assert.Equal("SINDOH D450", model);
            Assert.Equal("2", CopierAbbr.CreateDSeriesBox(Ip, "스캔함2", "1 2#", Log, out model));
        }

        [Fact]
        public void SmbCheckRunsTheCopiersOwnTest()
        {
            CopierAbbr.RegisterSmb(Ip, "PC", Ip, "scan", "scan", "pw", Log, true);
            string stored;
            // The copier's test succeeds only while this listener is up. Once it is stopped, the
            // same check reports that it could not connect.
            var pcSmb = new TcpListener(IPAddress.Parse(Ip), 445);
            pcSmb.Start();
            try { Assert.Null(CopierAbbr.SmbCheck(Ip, Ip, "scan", "pw", Log, out stored)); }
            finally { pcSmb.Stop(); }
            Assert.Equal(Ip, stored);
            Assert.Contains("연결하지 못했어요", CopierAbbr.SmbCheck(Ip, Ip, "scan", "pw", Log, out stored));
            // A folder with no entry gives the missing-entry message, not a connection failure.
            Assert.Contains("SMB 항목이 없어요", CopierAbbr.SmbCheck(Ip, Ip, "other", "pw", Log, out stored));
        }

        [Fact]
        public void SmbCheckDoesNotTestAnotherPcsEntry()
        {
            CopierAbbr.RegisterSmb(Ip, "OTHER", "127.0.0.2", "scan", "scan", "pw", Log, true);
            string stored;
            Assert.Contains("SMB 항목이 없어요", CopierAbbr.SmbCheck(Ip, "127.0.0.1", "scan", "pw", Log, out stored));
        }

        [Fact]
        public void HostUpdateOnlyMovesAnEntryStillHoldingTheOldHostAndFolder()
        {
            CopierAbbr.RegisterSmb(Ip, "PC", "PC-OLD", "scan", "scan", "pw", Log, true);
            // The move is refused if either the folder or the old host differs from what the entry
            // holds.
            Assert.Contains("달라", Assert.Throws<InvalidOperationException>(() => CopierAbbr.UpdateDSeriesHost(Ip, false, "PC", "other", "PC-OLD", "PC-NEW", Log)).Message);
            Assert.Contains("달라", Assert.Throws<InvalidOperationException>(() => CopierAbbr.UpdateDSeriesHost(Ip, false, "PC", "scan", "PC-X", "PC-NEW", Log)).Message);
            Assert.Equal("SINDOH D450", CopierAbbr.UpdateDSeriesHost(Ip, false, "PC", "scan", "PC-OLD", "PC-NEW", Log));
            Assert.Null(CopierAbbr.CheckStoredSmb(Ip, "PC-NEW", "scan", "scan", Log));
            // A second run finds the new host already there and submits nothing.
            Assert.Equal("SINDOH D450", CopierAbbr.UpdateDSeriesHost(Ip, false, "PC", "scan", "PC-OLD", "PC-NEW", Log));
        }
    }

    // Sindoh N500 stand-in on 127.0.0.42: no connection test of its own.
    public class SindohN500Tests : IDisposable
    {
        const string Ip = "127.0.0.42";
        readonly Device _d = new N500(Ip).Start();
        static readonly Action<string> Log = s => { };
        public void Dispose() { _d.Stop(); }

        [Fact]
        public void FtpAndEmailEntriesAreRegistered()
        {
            Assert.Equal("SINDOH N500", CopierAbbr.RegisterN500Ftp(Ip, "FTP", "PC-1", 21, "/scan", "scan", "pw", true, Log));
            Assert.Equal("SINDOH N500", CopierAbbr.RegisterN500Email(Ip, "메일", "scan@example.com", true, Log));
            // A duplicate name is refused even when the root differs.
            Assert.Contains("이미 있어요", Assert.Throws<InvalidOperationException>(() => CopierAbbr.RegisterN500Ftp(Ip, "FTP", "PC-1", 21, "/", "scan", "pw", true, Log)).Message);
        }

        [Fact]
        public void SmbCheckAsksForTheStoredEntryWhichIsComparedWithThisPc()
        {
            Assert.Equal("SINDOH N500", CopierAbbr.RegisterSmb(Ip, "PC", "PC-1", "scan", "scan", "pw", Log, true));
            string stored;
            // This copier runs no connection test, so SmbCheck returns this marker instead of null
            // or a message. The stored entry is then compared with CheckStoredSmb.
            Assert.Equal("MELTATRA_ACTUAL_SCAN_REQUIRED", CopierAbbr.SmbCheck(Ip, "127.0.0.1", "scan", "pw", Log, out stored));
            Assert.Null(CopierAbbr.CheckStoredSmb(Ip, "PC-1", "scan", "scan", Log));
            // The third argument finds the entry. A different host is reported with the stored
            // host's name, and a different fourth value counts as a mismatch.
            Assert.Contains("다른 PC(PC-1)", CopierAbbr.CheckStoredSmb(Ip, "PC-2", "scan", "scan", Log));
            Assert.Contains("달라요", CopierAbbr.CheckStoredSmb(Ip, "PC-1", "scan", "other", Log));
            Assert.Contains("찾지 못했어요", CopierAbbr.CheckStoredSmb(Ip, "PC-1", "scan2", "scan", Log));
        }
    }

    // Old bizhub C280 stand-in on 127.0.0.43: lists its book, takes no new entries.
    public class KonicaOldModelTests : IDisposable
    {
        const string Ip = "127.0.0.43";
        readonly Device _d = new C280(Ip).Start();
        static readonly Action<string> Log = s => { };
        public void Dispose() { _d.Stop(); }

        [Fact]
        public void OldModelRefusalGivesTheMessageTheSmbScreenLooksFor()
        {
            // The whole text is compared, including the CRLF, because the SMB screen looks for
            // this exact message.
            var ex = Assert.Throws<InvalidOperationException>(() => CopierAbbr.RegisterSmb(Ip, "PC", "PC-1", "scan", "scan", "pw", Log, true));
            Assert.Equal("이 복합기는 주소록 새 등록 요청을 받지 않았어요. 구형 장비(예: 코니카미놀타 bizhub C280)는 등록 방식이 달라 아직 자동 등록이 안 돼요.\r\n" +
                "아래 [진단 정보 보내기]를 눌러 주시면 지원을 준비할게요. 그동안은 복합기 화면에서 직접 등록해 주세요.", ex.Message);
            string model;
            // Other kinds of entry get the not-supported message instead of the address book one.
            Assert.Contains("지원하지 않아요", Assert.Throws<InvalidOperationException>(() => CopierAbbr.CreateDSeriesBox(Ip, "박스", "", Log, out model)).Message);
            Assert.Contains("지원하지 않아요", Assert.Throws<InvalidOperationException>(() => CopierAbbr.RegisterDSeriesFtp(Ip, "F", "PC-1", 21, "/", "scan", "pw", true, Log)).Message);
        }
    }

    /// <summary>
    /// RecordPath is static, so these tests share one collection and never run in parallel, where
    /// they would overwrite each other's file.
    /// </summary>
    [Collection("RegistrationRecord")]
    public class RegistrationRecordTests : IDisposable
    {
        /// <summary>
        /// The folder is created only by a write, so reads must cope with a missing file.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "abbr-" + Guid.NewGuid().ToString("N"));
        public RegistrationRecordTests() { CopierAbbr.RecordPath = Path.Combine(_dir, "registrations.xml"); }
        /// <summary>
        /// DirectoryNotFoundException is an IOException, so a folder that was never created does
        /// not fail cleanup.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public void OneEntryPerCopierAndShareNewestFirst()
        {
            Assert.Empty(CopierAbbr.RegisteredCopiers("scan"));
            Assert.Equal("", CopierAbbr.RegisteredName("", "scan"));
            CopierAbbr.Remember("10.0.0.11", "PC-1", "scan", "홍길동", "auto");
            CopierAbbr.Remember("10.0.0.12", "PC-1", "scan", "김철수", "manual");
            CopierAbbr.Remember("10.0.0.11", "PC-2", "SCAN", "이영희", "auto");
            CopierAbbr.TryRememberFtp("10.0.0.12", "PC-1", "/", "FTP", "ftp");
            Assert.Equal(new[] { "10.0.0.11", "10.0.0.12" }, CopierAbbr.RegisteredCopiers("scan"));
            // An empty address means the newest entry for the share.
            Assert.Equal("이영희", CopierAbbr.RegisteredName("", "scan"));
            Assert.Equal("김철수", CopierAbbr.RegisteredName("10.0.0.12", "scan"));
            Assert.Equal("PC-2", CopierAbbr.RegisteredHost("10.0.0.11", "scan"));
            // Only the current host counts, compared without regard to case. The replaced PC-1 no
            // longer does.
            Assert.True(CopierAbbr.AlreadyRegistered("10.0.0.11", "pc-2", "scan"));
            Assert.False(CopierAbbr.AlreadyRegistered("10.0.0.11", "PC-1", "scan"));
            Assert.Empty(CopierAbbr.RegisteredCopiers("/"));
            // The save goes through a .tmp file, which must not be left behind.
            Assert.False(File.Exists(CopierAbbr.RecordPath + ".tmp"));
        }

        [Theory]
        [InlineData("manual", true)]
        [InlineData("kyocera", true)]
        [InlineData("auto", false)]
        [InlineData(null, false)]
        public void OnlySindohAutoEntriesCanBeCheckedRemotely(string method, bool needsScan)
        {
            // Null records nothing. Only an "auto" entry can be checked remotely; every other
            // method needs an actual scan.
            if (method != null) CopierAbbr.Remember("10.0.0.11", "PC-1", "scan", "PC", method);
            Assert.Equal(needsScan, CopierAbbr.NeedsActualScan("10.0.0.11", "scan"));
        }

        [Fact]
        public void DamagedRecordReadsEmptyAndFtpRecordingNeverThrows()
        {
            Directory.CreateDirectory(_dir);
            // A truncated file reads as empty, and the next Remember replaces it without throwing.
            File.WriteAllText(CopierAbbr.RecordPath, "<Registr");
            Assert.Empty(CopierAbbr.RegisteredCopiers("scan"));
            CopierAbbr.Remember("10.0.0.11", "PC-1", "scan", "PC", "auto");
            Assert.Equal("PC", CopierAbbr.RegisteredName("10.0.0.11", "scan"));
            // No file can be created under an existing file, so this record fails, and
            // TryRememberFtp must swallow that.
            CopierAbbr.RecordPath = Path.Combine(CopierAbbr.RecordPath, "under-a-file.xml");
            CopierAbbr.TryRememberFtp("10.0.0.11", "PC-1", "/", "FTP", "ftp");
        }
    }

    public class SindohValidatorTests
    {
        /// <summary>
        /// These rows refuse a 25-character name, a space in the host, port 0, a root without a
        /// leading slash, a ".." segment, and an empty user.
        /// </summary>
        [Theory]
        [InlineData("스캔", "PC-1", 21, "/", "scan", "pw", true)]
        [InlineData("", "PC-1", 21, "/", "scan", "pw", false)]
        [InlineData("1234567890123456789012345", "PC-1", 21, "/", "scan", "pw", false)]
        [InlineData("스캔", "PC 1", 21, "/", "scan", "pw", false)]
        [InlineData("스캔", "PC-1", 0, "/", "scan", "pw", false)]
        [InlineData("스캔", "PC-1", 21, "scan", "scan", "pw", false)]
        [InlineData("스캔", "PC-1", 21, "/../x", "scan", "pw", false)]
        [InlineData("스캔", "PC-1", 21, "/", "", "pw", false)]
        public void FtpEntry(string name, string host, int port, string root, string user, string pass, bool ok)
        {
            Exception ex = Record.Exception(() => CopierAbbr.ValidateN500Ftp(name, host, port, root, user, pass));
            // IsType requires exactly ArgumentException, not a subclass.
            if (ok) Assert.Null(ex); else Assert.IsType<ArgumentException>(ex);
        }

        [Theory]
        [InlineData("메일", "scan@example.com", true)]
        [InlineData("메일", "홍 <scan@example.com>", false)]
        [InlineData("메일", "a@example.com,b@example.com", false)]
        [InlineData("메일", "scan", false)]
        [InlineData("", "scan@example.com", false)]
        public void EmailEntry(string name, string email, bool ok)
        {
            Exception ex = Record.Exception(() => CopierAbbr.ValidateN500Email(name, email));
            if (ok) Assert.Null(ex); else Assert.IsType<ArgumentException>(ex);
        }

        /// <summary>
        /// A box password may hold spaces and punctuation but not a double quote or non-ASCII text.
        /// A blank name or a 21-character name is refused.
        /// </summary>
        [Theory]
        [InlineData("스캔함", "", true)]
        [InlineData("스캔함", "a b!", true)]
        [InlineData("스캔함", "a\"b", false)]
        [InlineData("스캔함", "암호", false)]
        [InlineData(" ", "", false)]
        [InlineData("123456789012345678901", "", false)]
        public void Box(string name, string pass, bool ok)
        {
            Exception ex = Record.Exception(() => CopierAbbr.ValidateDSeriesBox(name, pass));
            if (ok) Assert.Null(ex); else Assert.IsType<ArgumentException>(ex);
        }

        /// <summary>
        /// A Sindoh or brandless D with three digits counts. A four-digit number, the N500 and
        /// another maker's D450 do not.
        /// </summary>
        [Theory]
        [InlineData("SINDOH D450", true)]
        [InlineData("신도리코 D470", true)]
        [InlineData("D410", true)]
        [InlineData("SINDOH N500", false)]
        [InlineData("SINDOH D4500", false)]
        [InlineData("KONICA MINOLTA bizhub C280", false)]
        [InlineData("Canon iR-ADV D450", false)]
        public void SindohDModel(string model, bool d)
        {
            Assert.Equal(d, CopierAbbr.IsSindohDModel(model));
        }
    }
}
