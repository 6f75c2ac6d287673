using System;
using System.Collections.Generic;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    /// <summary>KyoceraAddressBook through its own browser (the Edge stand-in, headless Chromium) against the M6630 stand-in.</summary>
    public class KyoceraTests : IDisposable
    {
        const string Ip = "127.0.0.70";
        readonly KyoceraM6630 device = new KyoceraM6630(Ip);
        readonly List<string> log = new List<string>();

        public KyoceraTests() { device.Start(); }
        public void Dispose() { device.Stop(); }

        void Seed(int number, string name, string host = "", string path = "")
        {
            device.Book[number] = new Dictionary<string, string> { { "arg07_Name", name }, { "arg25_furi", "Seed" }, { "arg09_SMBAddress", host }, { "arg10_SMBPathName", path } };
        }

        [Fact]
        public void SmbEntryIsSavedThenTheSameNameIsRefused()
        {
            // Twelve entries put the new one on the second list page.
            for (int n = 1; n <= 12; n++) Seed(n, "직원" + n);
            Assert.Equal("ECOSYS M6630cidn", KyoceraAddressBook.RegisterSmb(Ip, "스캔 PC", "Seukaen PC", "PC-01", "scan", "scan", "pw1234", log.Add));
            var entry = device.Book[13];
            Assert.Equal(new[] { "스캔 PC", "Seukaen PC", "PC-01", "445", "scan", "scan", "pw1234", "" },
                new[] { entry["arg07_Name"], entry["arg25_furi"], entry["arg09_SMBAddress"], entry["arg38"], entry["arg10_SMBPathName"], entry["arg11_SMBLoginName"], entry["SMBPassword"], entry["arg13_FTPAddress"] });
            var e = Assert.Throws<InvalidOperationException>(() => KyoceraAddressBook.RegisterSmb(Ip, "스캔 PC", "Seukaen PC", "PC-02", "scan", "scan", "pw1234", log.Add));
            Assert.Contains("같은 주소록 이름", e.Message);
            Assert.Equal(13, device.Book.Count);
        }

        [Fact]
        public void FtpEntryIsSaved()
        {
            KyoceraAddressBook.RegisterFtp(Ip, "FTP 스캔", "PC-01", 2121, "/scan", "ftpuser", "ftppass", log.Add);
            var entry = device.Book[1];
            Assert.Equal(new[] { "FTP 스캔", KyoceraAddressBook.EnglishName("FTP 스캔"), "PC-01", "2121", "/scan", "ftpuser", "ftppass", "" },
                new[] { entry["arg07_Name"], entry["arg25_furi"], entry["arg13_FTPAddress"], entry["arg39"], entry["arg14_FTPPathName"], entry["arg15_FTPLoginName"], entry["FTPPassword"], entry["arg09_SMBAddress"] });
        }

        [Fact]
        public void EmailEntryIsSaved()
        {
            Seed(1, "직원");
            KyoceraAddressBook.RegisterEmail(Ip, "메일", "scan@example.com", log.Add);
            var entry = device.Book[2];
            Assert.Equal(new[] { "메일", KyoceraAddressBook.EnglishName("메일"), "scan@example.com", "", "" },
                new[] { entry["arg07_Name"], entry["arg25_furi"], entry["arg08_Email"], entry["arg09_SMBAddress"], entry["arg13_FTPAddress"] });
        }

        [Fact]
        public void UpdateHostMovesTheEntryAndRefusesOneThatNoLongerMatches()
        {
            Seed(3, "스캔", "10.0.0.5", "scan");
            KyoceraAddressBook.UpdateHost(Ip, false, "스캔", "scan", "10.0.0.5", "10.0.0.9", log.Add);
            Assert.Equal("10.0.0.9", device.Book[3]["arg09_SMBAddress"]);
            // The record still says 10.0.0.5, the copier now 10.0.0.9: nothing is changed.
            var e = Assert.Throws<InvalidOperationException>(() => KyoceraAddressBook.UpdateHost(Ip, false, "스캔", "scan", "10.0.0.5", "10.0.0.7", log.Add));
            Assert.Contains("등록 기록과 달라", e.Message);
            Assert.Equal("10.0.0.9", device.Book[3]["arg09_SMBAddress"]);
        }
    }
}
