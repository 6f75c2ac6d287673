using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace PrinterSetup
{
    /// <summary>Windows' own FTP server (IIS FTP, service "ftpsvc") with one site for the scan folder.</summary>
    static class FtpServerManager
    {
        const string Site = "MELTATRA FTP", Service = "ftpsvc";

        /// <summary>Whether the FTP service itself is installed; appcmd alone comes with any IIS.</summary>
        internal static bool Installed { get { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(Service, StringComparison.OrdinalIgnoreCase)); } }

        internal static string AppCmd { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "appcmd.exe"); } }

        /// <summary>The site writes its W3C logs here (under a FTPSVC&lt;id&gt; folder), next to the saved FTP settings.</summary>
        static string LogFolder { get { return Path.Combine(Path.GetDirectoryName(FtpProfile.FileName), "ftp-logs"); } }

        /// <summary>
        /// One site for the folder, replacing an earlier one: the chosen port, basic login for the scan account only with
        /// read and write, TLS allowed but not required (copiers don't speak it), passive ports 50000-50100.
        /// </summary>
        internal static void Configure(string folder, string user, int port)
        {
            try { ScanCommon.Run(AppCmd, "delete site \"" + Site + "\""); } catch { }
            ScanCommon.Run(AppCmd, "add site /name:\"" + Site + "\" /bindings:ftp/*:" + port + ": /physicalPath:" + Quote(folder));
            ScanCommon.Run(AppCmd, "set site \"" + Site + "\" /ftpServer.security.authentication.basicAuthentication.enabled:true"
                + " /ftpServer.security.authentication.anonymousAuthentication.enabled:false"
                + " /ftpServer.security.ssl.controlChannelPolicy:SslAllow /ftpServer.security.ssl.dataChannelPolicy:SslAllow"
                + " /ftpServer.logFile.directory:" + Quote(LogFolder));
            ScanCommon.Run(AppCmd, "set config \"" + Site + "\" /section:system.ftpServer/security/authorization"
                + " /+\"[accessType='Allow',users='" + user + "',permissions='Read,Write']\" /commit:apphost");
            ScanCommon.Run(AppCmd, "set config /section:system.ftpServer/firewallSupport /lowDataChannelPort:50000 /highDataChannelPort:50100 /commit:apphost");
        }

        // A trailing backslash would escape the closing quote ("C:\" names a drive root).
        static string Quote(string path) { return "\"" + path + (path.EndsWith("\\") ? "\\" : "") + "\""; }

        public static void Start()
        {
            using (var service = new ServiceController(Service))
            {
                if (service.Status == ServiceControllerStatus.Running) return;
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public static void Stop()
        {
            using (var service = new ServiceController(Service))
            {
                if (service.Status == ServiceControllerStatus.Stopped) return;
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>The line the FTP screen shows: the service state with the saved port and folder.</summary>
        public static string Status()
        {
            ServiceControllerStatus state;
            try { using (var service = new ServiceController(Service)) state = service.Status; }
            catch (InvalidOperationException) { return "FTP 서버: 아직 설치 전이에요. [스캔 폴더 만들기]로 설정해 주세요."; }
            catch (Exception ex) { throw new Exception("FTP 서버 상태를 확인하지 못했어요: " + ex.Message); }
            FtpProfile saved = FtpProfile.Load(FtpProfile.FileName);
            string text = state == ServiceControllerStatus.Running ? "실행 중" : state == ServiceControllerStatus.Stopped ? "중지됨" : "상태 바뀌는 중";
            return "FTP 서버: " + text + (saved == null ? "" : " · " + saved.Port + "번 포트 · " + saved.Folder);
        }

        public static string History() { return History(LogFolder); }

        /// <summary>
        /// Received files from the 7 newest logs, newest first, at most 100: successful uploads (STOR, 226) other than the
        /// connection test's. Fields are read by the log's own #Fields line; times are UTC in the log, local here.
        /// </summary>
        internal static string History(string folder)
        {
            var rows = new List<string>();
            var logs = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories) : new string[0];
            foreach (string log in logs.OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).Take(7))
            {
                var found = new List<string>();
                string[] fields = null;
                // The server keeps today's log open for writing.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        if (line.StartsWith("#Fields:")) { fields = line.Substring(8).Trim().Split(' '); continue; }
                        string[] v = line.Split(' ');
                        if (line.StartsWith("#") || fields == null || v.Length != fields.Length) continue;
                        Func<string, string> at = n => Array.IndexOf(fields, n) < 0 ? "" : v[Array.IndexOf(fields, n)];
                        string file = at("x-fullpath").Length > 1 ? at("x-fullpath") : at("cs-uri-stem");
                        if (!at("cs-method").Equals("STOR", StringComparison.OrdinalIgnoreCase) || at("sc-status") != "226"
                            || Path.GetFileName(file).StartsWith(FtpConnectionTest.TestPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        DateTime when;
                        DateTime.TryParseExact(at("date") + " " + at("time"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when);
                        // W3C logs write a space in a name as '+'.
                        found.Add(when.ToString("yyyy-MM-dd HH:mm:ss") + "  " + at("c-ip") + "  " + at("cs-username") + "  " + file.Replace('+', ' '));
                    }
                found.Reverse();
                rows.AddRange(found);
                if (rows.Count >= 100) break;
            }
            return rows.Count == 0 ? "받은 파일 기록이 아직 없어요." : string.Join("\r\n", rows.Take(100));
        }
    }
}
