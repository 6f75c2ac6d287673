using System;
using System.Diagnostics;
using System.IO;

namespace PrinterSetup
{
    /// <summary>Fetches the Kyocera FTP utility from the driver server, runs its installer and waits for it.</summary>
    static class KyoceraUtilityInstaller
    {
        public static void Install()
        {
            string setup = Downloader.Tool("kyocera_ftp_utility", "교세라 FTP 유틸리티");
            var info = setup.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo("msiexec", "/i \"" + setup + "\"") : new ProcessStartInfo(setup);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(setup);
            using (Process p = Process.Start(info)) p.WaitForExit();
            if (FtpExternal.KyoceraSettings() == null) throw new Exception("교세라 FTP 유틸리티 설치가 끝나지 않았어요. 설치 화면을 끝까지 진행한 뒤 다시 눌러 주세요.");
        }
    }
}
