using System;
using System.Diagnostics;
using System.IO;

namespace PrinterSetup
{
    /// <summary>Fetches the Kyocera FTP utility from the driver server, runs its installer and waits for it.</summary>
    static class KyoceraUtilityInstaller
    {
        const string ZipName = "tools/kyocera_ftp_utility.zip";

        public static void Install()
        {
            string temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "tools", "kyocera_ftp_utility");
            string zip = Path.Combine(temp, "kyocera_ftp_utility.zip"), dir = Path.Combine(temp, "files");
            Directory.CreateDirectory(temp);
            string error = "드라이버 서버 주소가 설정돼 있지 않아요.";
            bool ok = false;
            foreach (string server in Settings.ServerUrls)
            {
                try { Downloader.DownloadFile(server, ZipName, zip, null); ok = true; break; }
                catch (Exception ex) { error = ex.Message; }
            }
            if (!ok) throw new Exception("교세라 FTP 유틸리티를 받지 못했어요. 고객센터(" + Settings.Phone + ")로 연락 주세요.\r\n(" + ZipName + " : " + error + ")");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Printing.SafeExtract(zip, dir);
            string setup = FindSetup(dir);
            if (setup == null) throw new Exception("받은 파일 안에서 교세라 유틸리티 설치 프로그램을 찾지 못했어요.");
            var info = setup.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo("msiexec", "/i \"" + setup + "\"") : new ProcessStartInfo(setup);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(setup);
            using (Process p = Process.Start(info)) p.WaitForExit();
            if (FtpExternal.KyoceraSettings() == null) throw new Exception("교세라 FTP 유틸리티 설치가 끝나지 않았어요. 설치 화면을 끝까지 진행한 뒤 다시 눌러 주세요.");
        }

        static string FindSetup(string dir)
        {
            string[] all = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            foreach (string f in all) if (Path.GetFileName(f).Equals("setup.exe", StringComparison.OrdinalIgnoreCase)) return f;
            foreach (string f in all) if (f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
    }
}
