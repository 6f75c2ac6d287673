using System;

namespace PrinterSetup
{
    /// <summary>The FTP side of [스캔 폴더 만들기]: account, folder, Windows' FTP server site, firewall, saved settings, shortcut.</summary>
    static class FtpScan
    {
        public static ScanShareResult Run(string path, string user, string pass, int port, bool shortcut, Action<string> log)
        {
            // The path is checked first, so an invalid folder throws before any account, folder or
            // site is touched.
            var r = new ScanShareResult { Path = LocalScanSettings.LocalPath(path) };
            ScanShare.Step("스캔 계정을 준비하지 못했어요", log, delegate { ScanCommon.EnsureUser(user, pass, log); });
            // The account must exist before the folder's permissions and the site's authorization
            // name it.
            ScanShare.Step("저장 폴더를 만들거나 권한을 주지 못했어요", log, delegate { ScanCommon.PrepareFolder(r.Path, user, log); });
            ScanShare.Step("Windows FTP 서버를 설치하지 못했어요", log, delegate
            {
                if (FtpServerManager.Installed) return;
                log("Windows 기능 설치: IIS FTP 서버");
                // 3010: installed, a restart finishes it.
                ScanCommon.Run("dism", "/online /enable-feature /featurename:IIS-FTPSvc /all /norestart", 3010);
            });
            ScanShare.Step("FTP 사이트를 만들지 못했어요", log, delegate { FtpServerManager.Configure(r.Path, user, port); });
            // The passive port range is read when the service starts.
            ScanShare.Step("FTP 서버를 시작하지 못했어요", log, delegate { FtpServerManager.Stop(); FtpServerManager.Start(); });
            // The range must match the passive ports Configure sets, or copiers can't open data
            // connections.
            ScanShare.Step("방화벽에서 FTP를 열지 못했어요", log, delegate { ScanCommon.OpenFirewall("MELTATRA FTP 스캔", port + ",50000-50100", log); });
            ScanShare.Step("FTP 설정을 저장하지 못했어요", log, delegate { new FtpProfile { Folder = r.Path, User = user, Port = port }.Save(FtpProfile.FileName); });
            log("FTP 서버: 포트 " + port + ", 폴더 " + r.Path + ", 계정 " + user);
            // Copiers use 21 unless told otherwise.
            if (port != 21) r.Notes.Add("복합기 주소록에 FTP 포트 " + port + "번을 함께 입력해야 해요.");
            if (shortcut && !ScanCommon.Shortcut("스캔 폴더", r.Path)) r.Notes.Add("바탕화면 바로가기는 만들지 못했어요. 저장 폴더: " + r.Path);
            return r;
        }
    }
}
