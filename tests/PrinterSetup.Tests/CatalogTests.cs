using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PrinterSetup.Tests
{
    public sealed class DriverServerOn20 : IDisposable
    {
        // The one driver server the tests' App.config names (ServerUrls = http://127.0.0.20/).
        readonly Devices.Device _nas = new Devices.DriverServer("127.0.0.20").Start();
        public void Dispose() { _nas.Stop(); }
    }

    /// <summary>
    /// The fixture keeps the driver server on .20 running for the whole class. Catalog.Load takes
    /// that address from App.config.
    /// </summary>
    public class CatalogTests : IClassFixture<DriverServerOn20>
    {
        const string Server = "http://127.0.0.20/";

        /// <summary>
        /// Any of the three reported fields can match, in any case. An unknown model or an empty
        /// report matches nothing.
        /// </summary>
        [Theory]
        [InlineData("SINDOH D450", "", "", "SINDOH D450 Series PCL6")]
        [InlineData("", "Sindoh N500 series", "", "SINDOH N500 Series PCL6")]
        [InlineData("KONICA MINOLTA bizhub C280", "", "", "KONICA MINOLTA C360SeriesPCL")]
        [InlineData("Canon iR-ADV C3326 /P", "", "", "Canon Generic Plus UFR II")]
        [InlineData("", "", "Canon MF756C", "Canon Generic Plus UFR II")]
        [InlineData("kyocera document solutions printing system", "ecosys m6630cidn", "", "Kyocera ECOSYS M6630cidn KX")]
        [InlineData("FUJIFILM Apeos C3060", "", "", "FUJIFILM Apeos PCL 6")]
        [InlineData("HP LaserJet M507", "", "", null)]
        [InlineData("", "", "", null)]
        public void TheLoadedCatalogMatchesWhatADeviceReports(string sysDescr, string hrDescr, string known, string driver)
        {
            Catalog c = Catalog.Load(delegate { });
            Assert.Equal(Server, c.ServerUrl);
            DriverEntry d = c.Match(new DeviceInfo { SysDescr = sysDescr, HrDescr = hrDescr, KnownModel = known });
            Assert.Equal(driver, d == null ? null : d.Name);
        }

        [Theory]
        [InlineData("p", true, true)]
        [InlineData("p", false, false)]
        [InlineData("q", true, false)]
        public void PackageOfTakesOnlyThisArchitecture(string id, bool mine, bool found)
        {
            // This picks the other one of the two architectures, so "p" is listed only for the
            // wrong architecture when mine is false.
            string arch = mine ? Catalog.MyArch : (Catalog.MyArch == "x64" ? "x86" : "x64");
            Catalog c = Catalog.Parse("{\"Drivers\":[],\"Packages\":[{\"Id\":\"p\",\"Arch\":\"" + arch + "\",\"File\":\"drivers/p.zip\",\"Sha256\":\"\"}]}", Server);
            Assert.Equal(found, c.PackageOf(id) != null);
        }

        [Fact]
        public void ARequestForAHeldModelBecomesReadyAndTheRefreshedCatalogHoldsIt()
        {
            var reports = new List<string>();
            Catalog refreshed;
            // The cancel callback never fires, so Prepare waits until the held driver is ready.
            // The refreshed catalog must then match the very same entry.
            DriverEntry d = DriverFetch.Prepare("Canon GX7000 series", Catalog.MyArch, Server, reports.Add, () => false, out refreshed);
            Assert.Equal("Canon GX7000 series", d.Name);
            Assert.NotEmpty(reports);
            Assert.NotNull(refreshed.PackageOf(d.Package));
            Assert.Same(d, refreshed.Match(new DeviceInfo { SysDescr = "Canon GX7000 series" }));
        }

        [Fact]
        public void AnUnknownModelIsLeftForReview()
        {
            Catalog refreshed;
            var e = Assert.Throws<InvalidOperationException>(() => DriverFetch.Prepare("ACME Copier 9000", Catalog.MyArch, Server, delegate { }, () => false, out refreshed));
            Assert.Contains("검토", e.Message);
        }

        [Fact]
        public void AWaitingRequestEndsWhenCancelled()
        {
            // Its own server, so the GX7000 driver is still being prepared there.
            var nas = new Devices.DriverServer("127.0.0.22").Start();
            try
            {
                var reports = new List<string>();
                Catalog refreshed;
                // Cancel turns true after the first report, so Prepare returns null and gives no
                // refreshed catalog.
                Assert.Null(DriverFetch.Prepare("Canon GX7000 series", Catalog.MyArch, "http://127.0.0.22/", reports.Add, () => reports.Count >= 1, out refreshed));
                Assert.Null(refreshed);
                Assert.Contains("준비하고 있어요", reports[0]);
            }
            finally { nas.Stop(); }
        }

        [Fact]
        public void AFailedDownloadLeavesNoFile()
        {
            string target = Path.Combine(Path.GetTempPath(), "cd-missing-" + Guid.NewGuid().ToString("N") + ".zip");
            // A missing file must throw and leave neither the target nor its .part file behind.
            Assert.Throws<FileNotFoundException>(() => Downloader.DownloadFile(Server, "drivers/none_x64.zip", target, null));
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));
        }
    }
}
