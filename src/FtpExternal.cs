using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>An FTP server already on this PC: who holds a port, and the Kyocera utility (receiver NsCatCom, settings NsCatConf).</summary>
    static class FtpExternal
    {
        /// <summary>The name of the process listening on this TCP port, "" when none.</summary>
        public static string PortOwner(int port)
        {
            int pid = ListeningPid(ScanCommon.Run("netstat", "-ano"), port);
            if (pid < 0) return "";
            using (var p = Process.GetProcessById(pid)) return p.ProcessName;
        }

        /// <summary>
        /// Reads "netstat -ano": a listening row has no remote end (0.0.0.0:0 or [::]:0), whatever word the
        /// Windows language gives its state; the last column is the process id.
        /// </summary>
        static int ListeningPid(string netstat, int port)
        {
            foreach (string line in netstat.Split('\n'))
            {
                string[] c = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int pid;
                if (c.Length >= 5 && c[0] == "TCP" && c[1].EndsWith(":" + port) && (c[2] == "0.0.0.0:0" || c[2] == "[::]:0") && int.TryParse(c[c.Length - 1], out pid)) return pid;
            }
            return -1;
        }

        /// <summary>The Kyocera utility's settings program, or null when it is not installed.</summary>
        public static string KyoceraSettings()
        {
            // Its installer picks the folder, so the program folders are searched a few levels deep.
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string found = Find(Environment.GetFolderPath(root), 3);
                if (found != null) return found;
            }
            return null;
        }

        static string Find(string dir, int depth)
        {
            try
            {
                if (dir.Length == 0 || !Directory.Exists(dir)) return null;
                string exe = Path.Combine(dir, "NsCatConf.exe");
                if (File.Exists(exe)) return exe;
                if (depth > 0) foreach (string sub in Directory.GetDirectories(dir)) { string f = Find(sub, depth - 1); if (f != null) return f; }
            }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>Starts the utility's FTP receiver when it is not running, so a copier (and the test) can send to it.</summary>
        public static void StartKyoceraReceiver()
        {
            if (Process.GetProcessesByName("NsCatCom").Length > 0) return;
            string settings = KyoceraSettings();
            if (settings == null) throw new Exception("교세라 유틸리티를 먼저 설치해 주세요.");
            string exe = Path.Combine(Path.GetDirectoryName(settings), "NsCatCom.exe");
            if (!File.Exists(exe)) throw new Exception("교세라 FTP 수신 프로그램(NsCatCom)을 찾지 못했어요. 유틸리티를 다시 설치해 주세요.");
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }).Dispose();
            // The receiver needs a moment before it listens.
            Thread.Sleep(3000);
        }

        /// <summary>Opens the utility's settings window, unless it is open already.</summary>
        public static void OpenKyocera()
        {
            if (Process.GetProcessesByName("NsCatConf").Length > 0) return;
            string settings = KyoceraSettings();
            if (settings == null) throw new Exception("교세라 유틸리티를 먼저 설치해 주세요.");
            Process.Start(new ProcessStartInfo(settings) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(settings) }).Dispose();
        }
    }
}
