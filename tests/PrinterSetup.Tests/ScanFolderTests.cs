using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrinterSetup.Tests
{
    public class ScanFolderTests
    {
        [Theory]
        [InlineData(@"C:\Scan", @"C:\Scan")]
        [InlineData(@" c:/scan/sub\\ ", @"C:\scan\sub")]
        [InlineData(@"D:\", @"D:\")]
        [InlineData("D:", @"D:\")]
        [InlineData(@"C:\스캔 폴더\", @"C:\스캔 폴더")]
        public void LocalPathWritesADriveFolderTheWindowsWay(string typed, string expected)
        {
            Assert.Equal(expected, LocalScanSettings.LocalPath(typed));
        }

        [Theory]
        [InlineData(@"\\server\scan")]
        [InlineData("//server/scan")]
        [InlineData(@"Scan")]
        [InlineData(@"C:Scan")]
        [InlineData(@"\Scan")]
        [InlineData("")]
        [InlineData(@"C:\Scan\..\Windows")]
        [InlineData(@"C:\Sc?an")]
        [InlineData(@"C:\Scan.")]
        [InlineData(@"C:\con")]
        public void LocalPathRefusesWhatIsNotAFolderOnALocalDrive(string typed)
        {
            var ex = Assert.ThrowsAny<Exception>(() => LocalScanSettings.LocalPath(typed));
            Assert.Matches("[가-힣]", ex.Message);
        }

        [Theory]
        [InlineData(@"C:\Scan", @"c:\scan\", true)]
        [InlineData(@"C:\", "c:", true)]
        [InlineData(@"C:\Scan", @"D:\Scan", false)]
        [InlineData(@"C:\Scan", @"C:\Scan\sub", false)]
        [InlineData(@"\\pc\scan", @"\\pc\scan", false)]
        public void SamePathComparesLocalFolders(string a, string b, bool same)
        {
            Assert.Equal(same, LocalScanSettings.SamePath(a, b));
        }

        [Fact]
        public void ShareRunRefusesABadFolderBeforeAnyWindowsStep()
        {
            var ex = Assert.ThrowsAny<Exception>(() => ScanShare.Run(@"\\nas\scan", "scan", "scan", "1234", false, false, s => { }));
            Assert.Contains("네트워크 경로", ex.Message);
        }

        [Theory]
        [InlineData(@"C:\Scan", "scan=C:\\Scan /GRANT:")]
        [InlineData(@"C:\My Scan", "scan=\"C:\\My Scan\" /GRANT:")]
        [InlineData(@"C:\", "scan=C:\\ /GRANT:")]
        public void ShareArgsQuoteOnlyPathsWithSpaces(string path, string expected)
        {
            string args = ScanShare.ShareArgs("scan", path, "scan");
            Assert.StartsWith("share " + expected + Environment.MachineName + "\\scan,CHANGE", args);
        }

        [Theory]
        [InlineData(null, "공유가 없어요")]
        [InlineData(@"D:\Other", @"다른 폴더(D:\Other)")]
        [InlineData(@"c:\scan\", null)]
        public void PcCheckNamesAMissingOrMovedShare(string sharedPath, string cause)
        {
            string fail = ScanTest.ShareProblem("scan", sharedPath, @"C:\Scan");
            if (cause == null) Assert.Null(fail); else Assert.Contains(cause, fail);
        }

        [Fact]
        public void PcCheckNeedsPort445ToAnswer()
        {
            Assert.Contains("445", ScanTest.PortProblem("127.0.0.30"));
            var listener = new TcpListener(IPAddress.Parse("127.0.0.30"), 445);
            listener.Start();
            try { Assert.Null(ScanTest.PortProblem("127.0.0.30")); }
            finally { listener.Stop(); }
        }

        [Fact]
        public void PcCheckFindsTheTestFileOnlyInTheSharedFolderAndCleansUp()
        {
            string shared = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid())).FullName;
            string other = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid())).FullName;
            try
            {
                Assert.Null(ScanTest.WriteProblem(shared, shared));
                Assert.Contains("보이지 않아요", ScanTest.WriteProblem(shared, other));
                Assert.Empty(Directory.GetFiles(shared));
                Assert.Contains("쓰지 못했어요", ScanTest.WriteProblem(Path.Combine(shared, "missing"), shared));
            }
            finally { Directory.Delete(shared, true); Directory.Delete(other, true); }
        }

        [Fact]
        public void ShortcutToAWebAddressLandsOnTheDesktop()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string file = Path.Combine(desktop, "MELTATRA 시험.url");
            try
            {
                Assert.True(ScanCommon.Shortcut("MELTATRA 시험", "http://127.0.0.30/box"));
                Assert.Contains("URL=http://127.0.0.30/box", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }
    }
}
