using System;
using System.Collections.Generic;
using System.IO;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    // IpWatch against the D450 stand-in on 127.0.0.45 and the Kyocera one on 127.0.0.75 (through the
    // browser); toward 127.0.0.x this PC's address is 127.0.0.1.
    [Collection("RegistrationRecord")]
    public class IpWatchTests : IDisposable
    {
        const string D = "127.0.0.45", K = "127.0.0.75";
        readonly Device _d = new D450(D).Start();
        readonly KyoceraM6630 _k = new KyoceraM6630(K);
        readonly string _saved = CopierAbbr.RecordPath, _dir = Path.Combine(Path.GetTempPath(), "watch-" + Guid.NewGuid().ToString("N"));
        readonly List<string> _log = new List<string>();
        static readonly Action<string> Log = s => { };

        public IpWatchTests() { _k.Start(); CopierAbbr.RecordPath = Path.Combine(_dir, "registrations.xml"); }
        public void Dispose()
        {
            _d.Stop(); _k.Stop(); CopierAbbr.RecordPath = _saved;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void EntriesHoldingTheOldIpMoveToThisPcAndTheRecordFollows()
        {
            CopierAbbr.RegisterSmb(D, "PC", "10.0.0.5", "scan", "scan", "pw", Log, true);
            CopierAbbr.Remember(D, "10.0.0.5", "scan", "PC", "auto");
            _k.Book[4] = new Dictionary<string, string> { { "arg07_Name", "FTP 스캔" }, { "arg13_FTPAddress", "10.0.0.5" }, { "arg14_FTPPathName", "/scan" } };
            CopierAbbr.TryRememberFtp(K, "10.0.0.5", "/scan", "FTP 스캔", "ftp-kyocera");
            // A PC name is left to follow the PC by itself.
            CopierAbbr.Remember(D, "PC-1", "other", "PC", "auto");
            IpWatch.Run(_log.Add);
            Assert.Null(CopierAbbr.CheckStoredSmb(D, "127.0.0.1", "scan", "scan", Log));
            Assert.Equal("127.0.0.1", _k.Book[4]["arg13_FTPAddress"]);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "PC-1" }, CopierAbbr.Records().ConvertAll(r => r.Host));
        }

        [Fact]
        public void AnEntryHoldingAnotherHostIsLeftAloneAndLogged()
        {
            CopierAbbr.RegisterSmb(D, "PC", "10.0.0.9", "scan", "scan", "pw", Log, true);
            CopierAbbr.Remember(D, "10.0.0.5", "scan", "PC", "auto");
            IpWatch.Run(_log.Add);
            Assert.Null(CopierAbbr.CheckStoredSmb(D, "10.0.0.9", "scan", "scan", Log));
            Assert.Equal("10.0.0.5", CopierAbbr.RegisteredHost(D, "scan"));
            Assert.Contains(_log, s => s.Contains("바꾸지 못했어요") && s.Contains("등록 기록과 달라"));
        }
    }
}
