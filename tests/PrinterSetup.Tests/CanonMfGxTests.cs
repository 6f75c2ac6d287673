using System;
using System.Collections.Generic;
using System.IO;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    // Each class keeps one device running: a stopped stand-in leaves its kept-alive connections
    // answering, so a restart on the same address would serve this process's pooled connections.
    public class CanonMfTests
    {
        const string Ip = "127.0.0.60";
        /// <summary>
        /// This device is started once for the class and never stopped, as the note above requires,
        /// so every test shares it.
        /// </summary>
        static readonly CanonMf756 _device = (CanonMf756)new CanonMf756(Ip).Start();
        readonly List<string> _log = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this empties the shared device's favorites
        /// before every test.
        /// </summary>
        public CanonMfTests() { _device.Favorites.Clear(); }

        string Register(string name, string host, string pin)
        {
            return CanonMfSmb.RegisterSmb(Ip, name, host, "scan", "scanuser", "pw1234", CanonMfSmb.DefaultAdminId, pin, _log.Add);
        }

        [Fact]
        public void RegistersNewFavoriteThenUpdatesTheSameName()
        {
            // Slot 1 holds another name, so the new favorite goes to slot 2. The second call finds
            // SCAN-PC by name and edits slot 2 in place, which is why there are still two
            // favorites.
            _device.Favorites[1] = new CanonMf756.Entry { Name = "OTHER", Host = "pc9", Folder = "x", User = "u", Password = "p" };
            Assert.Equal("Canon MF756 · 즐겨찾기 02번 등록", Register("SCAN-PC", "10.0.0.5", "7000000"));
            Assert.Equal("Canon MF756 · 즐겨찾기 02번 수정", Register("SCAN-PC", "10.0.0.6", "7000000"));
            var e = _device.Favorites[2];
            Assert.Equal(new[] { "SCAN-PC", "10.0.0.6", "scan", "scanuser", "pw1234" }, new[] { e.Name, e.Host, e.Folder, e.User, e.Password });
            Assert.Equal(2, _device.Favorites.Count);
        }

        [Fact]
        public void RefusedPinWritesNothing()
        {
            // The refused PIN must throw before anything is written, so the favorites stay empty.
            var ex = Assert.Throws<InvalidOperationException>(() => Register("SCAN-PC", "10.0.0.5", "1234567"));
            Assert.Contains("ID/PIN", ex.Message);
            Assert.Empty(_device.Favorites);
        }
    }

    // The approval store and question are process-wide: classes that use them run one at a time.
    [Collection("DeviceCertificateTrust")]
    public class CanonGxTests : IDisposable
    {
        const string Ip = "127.0.0.61";
        static readonly CanonGx7000 _device = (CanonGx7000)new CanonGx7000(Ip).Start();
        readonly List<string> _log = new List<string>();
        /// <summary>
        /// Each test gets a fresh approval store, so its first HTTPS contact asks the question once
        /// more.
        /// </summary>
        readonly Approvals _trust = new Approvals(Ip);

        /// <summary>
        /// The shared device's book and admin password are reset for every test, because the theory
        /// rows set them differently.
        /// </summary>
        public CanonGxTests() { _device.Book.Clear(); _device.AdminPassword = null; }
        public void Dispose() { _trust.Dispose(); }

        /// <summary>
        /// The rows are: no password on the device and none typed; the right password typed; none
        /// typed although the device has one; a wrong one typed. Each refusal must leave only the
        /// seeded entry.
        /// </summary>
        [Theory]
        [InlineData(null, "", null)]
        [InlineData("Admin#2024", "Admin#2024", null)]
        [InlineData("Admin#2024", "", "관리자 암호가 설정돼")]
        [InlineData("Admin#2024", "wrong-pass", "관리자 로그인에 실패")]
        public void RegistersEmailWithOrWithoutAdminPassword(string devicePassword, string typed, string refusal)
        {
            _device.AdminPassword = devicePassword;
            _device.Book[1] = new KeyValuePair<string, string>("Boss", "boss@example.com");
            Func<string> register = () => CanonGxAddressBook.RegisterEmail(Ip, "Scan PC", "scan.pc@example.com", typed, _log.Add);
            if (refusal != null)
            {
                Assert.Contains(refusal, Assert.Throws<InvalidOperationException>(register).Message);
                Assert.Single(_device.Book);
                return;
            }
            // The reported number is the book key less one: key 2 shows as 01번, key 11 as 10번 and
            // key 37 as 36번.
            Assert.Equal("캐논 GX7000 이메일 01번", register());
            Assert.Equal(new KeyValuePair<string, string>("Scan PC", "scan.pc@example.com"), _device.Book[2]);
            Assert.Equal(1, _trust.Asked);
        }

        [Fact]
        public void RefusesADuplicateName()
        {
            _device.Book[37] = new KeyValuePair<string, string>("Scan PC", "old@example.com");
            // Names match regardless of case, so "SCAN pc" collides with "Scan PC" under key 37,
            // which is reported as 36번.
            var ex = Assert.Throws<InvalidOperationException>(() => CanonGxAddressBook.RegisterEmail(Ip, "SCAN pc", "new@example.com", "", _log.Add));
            Assert.Contains("36번", ex.Message);
            Assert.Single(_device.Book);
        }

        [Fact]
        public void TenEntriesFillingTheFirstPageLeaveSlotElevenFree()
        {
            // Keys 1 to 10 fill the first page, so the free key 11 lies on the next page.
            for (int n = 1; n <= 10; n++) _device.Book[n] = new KeyValuePair<string, string>("PC" + n, "pc" + n + "@example.com");
            Assert.Equal("캐논 GX7000 이메일 10번", CanonGxAddressBook.RegisterEmail(Ip, "Scan PC", "scan.pc@example.com", "", _log.Add));
            Assert.Equal("Scan PC", _device.Book[11].Key);
        }
    }

    [Collection("DeviceCertificateTrust")]
    public class DeviceCertificateTrustTests : IDisposable
    {
        const string Ip = "127.0.0.62";
        /// <summary>
        /// This device is not static, because the test replaces it mid-run and Dispose must stop
        /// whichever instance is current.
        /// </summary>
        CanonGx7000 _device = new CanonGx7000(Ip);
        readonly List<string> _log = new List<string>();
        readonly Approvals _trust = new Approvals(Ip);

        public DeviceCertificateTrustTests() { _device.Start(); }
        public void Dispose() { _device.Stop(); _trust.Dispose(); }

        [Fact]
        public void CertificateApprovedOnceThenChangedIsRefused()
        {
            CanonGxAddressBook.RegisterEmail(Ip, "Scan PC", "scan.pc@example.com", "", _log.Add);
            CanonGxAddressBook.RegisterEmail(Ip, "Scan PC2", "scan.pc2@example.com", "", _log.Add);
            // The second call reuses the stored approval and asks no question.
            Assert.Equal(1, _trust.Asked);
            // The device makes a new certificate, as after a reset.
            _device.Stop();
            // A new instance on the same address presents a different certificate. It must be
            // refused without a new question and with nothing written.
            _device = new CanonGx7000(Ip);
            _device.Start();
            var ex = Assert.Throws<InvalidOperationException>(() => CanonGxAddressBook.RegisterEmail(Ip, "Scan PC", "scan.pc@example.com", "", _log.Add));
            Assert.Contains("예전에 승인한 인증서와 달라요", ex.Message);
            Assert.Equal(1, _trust.Asked);
            Assert.Empty(_device.Book);
        }
    }

    // Approvals go to a file of the test's own, and the question is answered yes for the one origin.
    sealed class Approvals : IDisposable
    {
        /// <summary>
        /// Each instance uses its own file, so tests don't share approvals. Dispose removes the
        /// file.
        /// </summary>
        readonly string _store = Path.Combine(Path.GetTempPath(), "certs-" + Guid.NewGuid().ToString("N") + ".txt");
        public int Asked;
        public Approvals(string ip)
        {
            // Both settings are static, which is why the classes that use this share one xUnit
            // collection.
            DeviceCertificateTrust.StoreFile = _store;
            // This counts every question and approves only this device's HTTPS origin.
            DeviceCertificateTrust.Ask = a => { Asked++; return a.Origin == "https://" + ip; };
        }
        public void Dispose() { File.Delete(_store); }
    }
}
