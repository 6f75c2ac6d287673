using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrinterSetup.Tests
{
    /// <summary>Debian's vsftpd on 127.0.0.31:2121 with its own configuration and a throwaway local account.</summary>
    public sealed class Vsftpd : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vsftpd-" + Guid.NewGuid().ToString("N"));
        public readonly string User = "mtftp" + Process.GetCurrentProcess().Id, Pass = "Scan-1234";
        public string Root { get { return Path.Combine(Dir, "root"); } }
        readonly Process _server;

        public Vsftpd()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Path.Combine(Dir, "empty"));
            Sh("/usr/sbin/useradd", "-M -s /bin/sh -d " + Root + " " + User);
            Sh("/usr/sbin/chpasswd", "", User + ":" + Pass);
            Sh("chown", User + " " + Root);
            File.WriteAllText(Path.Combine(Dir, "vsftpd.conf"), string.Join("\n", "listen=YES", "listen_address=127.0.0.31", "listen_port=2121",
                "background=NO", "anonymous_enable=NO", "local_enable=YES", "write_enable=YES", "chroot_local_user=YES",
                "allow_writeable_chroot=YES", "local_root=" + Root, "pasv_min_port=50000", "pasv_max_port=50100", "seccomp_sandbox=NO",
                "isolate=NO", "isolate_network=NO", "secure_chroot_dir=" + Path.Combine(Dir, "empty"), "pam_service_name=vsftpd", ""));
            _server = Process.Start(new ProcessStartInfo("/usr/sbin/vsftpd", Path.Combine(Dir, "vsftpd.conf")) { UseShellExecute = false });
            for (int i = 0; i < 50; i++)
                try { using (new TcpClient("127.0.0.31", 2121)) return; } catch (SocketException) { Thread.Sleep(100); }
        }

        static void Sh(string file, string args, string input = null)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                if (input != null) p.StandardInput.WriteLine(input);
                p.StandardInput.Close();
                p.WaitForExit();
            }
        }

        public void Dispose()
        {
            try { _server.Kill(); _server.WaitForExit(); } catch { }
            Sh("/usr/sbin/userdel", User);
            Directory.Delete(Dir, true);
        }
    }

    public class FtpTests : IClassFixture<Vsftpd>
    {
        readonly Vsftpd _ftp;
        public FtpTests(Vsftpd ftp) { _ftp = ftp; }

        [Fact]
        public void CheckPassesWhenTheUploadLandsInTheFolderAndCleansUp()
        {
            Assert.Null(FtpConnectionTest.Check("127.0.0.31", 2121, _ftp.Root, _ftp.User, _ftp.Pass, "/"));
            Assert.Empty(Directory.GetFileSystemEntries(_ftp.Root));
        }

        [Theory]
        [InlineData("wrong-pass", false, "로그인에 실패")]
        [InlineData(null, true, "보이지 않아요")]
        [InlineData(null, false, "FTP 경로(/missing)")]
        public void CheckNamesWhatFailed(string pass, bool otherFolder, string cause)
        {
            string other = Directory.CreateDirectory(Path.Combine(_ftp.Dir, "other")).FullName;
            string fail = FtpConnectionTest.Check("127.0.0.31", 2121, otherFolder ? other : _ftp.Root, _ftp.User, pass ?? _ftp.Pass, cause.Contains("경로") ? "/missing" : "/");
            Assert.Contains(cause, fail);
            Assert.Empty(Directory.GetFileSystemEntries(_ftp.Root));
        }

        [Fact]
        public void CheckReportsAServerThatIsNotThere()
        {
            Assert.Contains("연결되지 않아요", FtpConnectionTest.Check("127.0.0.31", 2122, _ftp.Root, _ftp.User, _ftp.Pass, "/"));
        }

        [Theory]
        [InlineData("", "/")]
        [InlineData(@" scan\ ", "/scan")]
        [InlineData("/a//b/", "/a/b")]
        public void FtpExternalPathWritesAnFtpFolder(string typed, string expected)
        {
            Assert.Equal(expected, FtpConnectionTest.FtpExternalPath(typed));
        }

        [Theory]
        [InlineData("/../etc")]
        [InlineData("scan\r\nDELE x")]
        public void FtpExternalPathRefusesWhatLeavesTheFolderOrBreaksTheCommand(string typed)
        {
            Assert.ThrowsAny<Exception>(() => FtpConnectionTest.FtpExternalPath(typed));
        }

        [Fact]
        public void HistoryListsReceivedFilesFromTheNewestSevenLogs()
        {
            string logs = Directory.CreateDirectory(Path.Combine(_ftp.Dir, "logs", "FTPSVC2")).FullName;
            const string head = "#Software: Microsoft Internet Information Services 10.0\n#Version: 1.0\n#Date: 2024-05-01 00:00:00\n"
                + "#Fields: date time c-ip cs-username s-ip s-port cs-method cs-uri-stem sc-status sc-win32-status sc-substatus x-session x-fullpath\n";
            for (int day = 1; day <= 8; day++)
                File.WriteAllText(Path.Combine(logs, "u_ex2405" + day.ToString("00") + ".log"), head
                    + "2024-05-0" + day + " 01:00:00 10.77.0.11 scan 10.77.0.1 21 STOR day" + day + ".pdf 226 0 0 s /day" + day + ".pdf\n");
            string today = head + "2024-05-09 02:00:00 10.77.0.11 scan 10.77.0.1 21 STOR a.pdf 550 5 0 s /a.pdf\n"
                + "2024-05-09 02:00:01 10.77.0.11 scan 10.77.0.1 21 RETR b.pdf 226 0 0 s /b.pdf\n"
                + "2024-05-09 02:00:02 10.77.0.1 scan 10.77.0.1 21 STOR MELTATRA_FTP_TEST_1.txt 226 0 0 s /MELTATRA_FTP_TEST_1.txt\n";
            for (int i = 0; i < 120; i++) today += "2024-05-09 03:00:00 10.77.0.11 scan 10.77.0.1 21 STOR scan" + i + ".pdf 226 0 0 s /scan+" + i + ".pdf\n";
            File.WriteAllText(Path.Combine(logs, "u_ex240509.log"), today);

            string[] rows = FtpServerManager.History(Path.GetDirectoryName(logs)).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(100, rows.Length);
            Assert.EndsWith("10.77.0.11  scan  /scan 119.pdf", rows[0]);
            Assert.Equal("받은 파일 기록이 아직 없어요.", FtpServerManager.History(Path.Combine(_ftp.Dir, "none")));

            File.WriteAllText(Path.Combine(logs, "u_ex240509.log"), today.Replace(" STOR scan", " RETR scan"));
            string text = FtpServerManager.History(Path.GetDirectoryName(logs));
            Assert.Equal(6, text.Split('\n').Length);
            Assert.EndsWith("/day3.pdf", text);
            Assert.DoesNotContain("day2", text);
        }
    }
}
