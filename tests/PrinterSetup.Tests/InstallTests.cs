using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace PrinterSetup.Tests
{
    public sealed class DriverServerOn21 : IDisposable
    {
        readonly Devices.Device _nas = new Devices.DriverServer("127.0.0.21").Start();
        public void Dispose() { _nas.Stop(); }
    }

    public class InstallTests : IClassFixture<DriverServerOn21>
    {
        const string Server = "http://127.0.0.21/";

        [Theory]
        [InlineData("", "경리팀", "0/0")]
        [InlineData("mono", "경리팀", "1/0")]
        [InlineData("mono color duplex short", "경리팀 흑백 양면(짧은 쪽)|경리팀 컬러 양면(짧은 쪽)", "1/3 2/3")]
        [InlineData("mono simplex duplex short", "경리팀 흑백 단면|경리팀 흑백 양면(짧은 쪽)", "1/1 1/3")]
        [InlineData("mono color simplex duplex", "경리팀 흑백 단면|경리팀 흑백 양면|경리팀 컬러 단면|경리팀 컬러 양면", "1/1 1/2 2/1 2/2")]
        public void ARowMakesOnePrinterPerChosenCombination(string chips, string names, string modes)
        {
            var row = new DeviceSetup { Device = new DeviceInfo { Ip = "10.0.0.5" }, Name = " 경리팀 ",
                Mono = chips.Contains("mono"), ColorSel = chips.Contains("color"), Simplex = chips.Contains("simplex"),
                Duplex = chips.Contains("duplex"), ShortEdge = chips.Contains("short") };
            Assert.Equal(names, string.Join("|", row.PrinterNames()));
            string last = row.PrinterNames().Last();
            PrinterJob job = row.BuildJob(last);
            Assert.Equal(modes, string.Join(" ", job.Options.Select(o => o.Color + "/" + o.Duplex)));
            Assert.Equal(last, job.DefaultName);
            Assert.Null(row.BuildJob("다른 프린터").DefaultName);
        }

        // A driver as the spooler shows it: a DEVMODE it keeps, dropping the duplex it cannot do.
        class Driver : IPrintDefaults
        {
            public byte[] Saved = new byte[220];
            public bool Duplex;
            public IntPtr Open(string name) { return (IntPtr)1; }
            public void Close(IntPtr handle) { }
            public int Size(IntPtr handle, string name) { return Saved.Length; }
            public int Load(IntPtr handle, string name, IntPtr output) { Marshal.Copy(Saved, 0, output, Saved.Length); return 1; }
            public int Merge(IntPtr handle, string name, IntPtr output, IntPtr input)
            {
                byte[] m = new byte[Saved.Length];
                Marshal.Copy(input, m, 0, m.Length);
                if (!Duplex) { BitConverter.GetBytes(BitConverter.ToInt32(m, 72) & ~0x1000).CopyTo(m, 72); m[94] = 1; m[95] = 0; }
                Marshal.Copy(m, 0, output, m.Length);
                return 1;
            }
            public void Save(IntPtr handle, uint level, IntPtr mode) { Marshal.Copy(mode, Saved, 0, Saved.Length); }
            public byte[] Read(IntPtr handle, uint level) { return (byte[])Saved.Clone(); }
        }

        [Theory]
        [InlineData(true, 1, 3, true)]
        [InlineData(true, 2, 0, true)]
        [InlineData(false, 2, 2, false)]
        [InlineData(false, 1, 0, true)]
        public void APresetIsWrittenAndReadBack(bool driverDuplex, short color, short duplex, bool saved)
        {
            var driver = new Driver { Duplex = driverDuplex };
            string warning = Printing.WritePreset(driver, "P", new PrintOption { Color = color, Duplex = duplex });
            Assert.Equal(saved, warning == null);
            if (!saved) Assert.Contains("확인 필요", warning);
            Assert.Equal(color, BitConverter.ToInt16(driver.Saved, 92));
            Assert.Equal(0x800, BitConverter.ToInt32(driver.Saved, 72) & 0x800);
        }

        [Theory]
        [InlineData("../evil.txt")]
        [InlineData("..\\evil.txt")]
        [InlineData("sub/../../evil.txt")]
        [InlineData("/tmp/evil.txt")]
        [InlineData("C:/evil.txt")]
        public void SafeExtractRefusesAnEntryOutsideTheFolder(string entry)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd-x-" + Guid.NewGuid().ToString("N"));
            string zip = dir + ".zip";
            using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                a.CreateEntry("ok.txt");
                a.CreateEntry(entry);
            }
            Assert.Throws<InvalidDataException>(() => Printing.SafeExtract(zip, Path.Combine(dir, "out")));
            Assert.False(Directory.Exists(Path.Combine(dir, "out")));
        }

        [Fact]
        public void ThePackageIsDownloadedCheckedAndHoldsTheDriversInf()
        {
            Catalog c = Catalog.From(Server);
            DriverEntry d = c.Match(new DeviceInfo { SysDescr = "SINDOH D450" });
            var pr = new Printing(c, delegate { });
            string inf = pr.PreparePackage(d, delegate { });
            Assert.Contains("\"" + d.Name + "\"", File.ReadAllText(inf));
            Assert.False(pr.LastPackageMissing);
        }

        [Theory]
        [InlineData("no package for this PC", true)]
        [InlineData("file not on the server", true)]
        [InlineData("file differs from the catalog", false)]
        public void AFailedPackageFailsTheRowAndSaysWhetherItIsMissing(string fault, bool missing)
        {
            Catalog c = Catalog.From(Server);
            DriverEntry d = c.Match(new DeviceInfo { SysDescr = "KONICA MINOLTA bizhub C280" });
            DriverPackage p = c.PackageOf(d.Package);
            if (fault.StartsWith("no")) p.Arch = "arm";
            else if (fault.StartsWith("file not")) p.File = "drivers/gone.zip";
            else p.Sha256 = new string('0', 64);
            var pr = new Printing(c, delegate { });
            var said = new List<string>();
            string def;
            var job = new PrinterJob { Driver = d, BaseName = "P", DefaultName = "P", Options = { new PrintOption() } };
            Assert.False(pr.Install(job, said.Add, new List<string>(), out def));
            Assert.StartsWith("실패: ", said.Last());
            Assert.Equal(missing, pr.LastPackageMissing);
            Assert.Null(def);
        }
    }
}
