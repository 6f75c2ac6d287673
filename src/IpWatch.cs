using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>
    /// The exe's /watch run (started by IpWatchInstaller's task): moves each remembered Sindoh D or
    /// Kyocera entry that names this PC by an IP it no longer has to the PC's address toward that copier.
    /// </summary>
    static class IpWatch
    {
        public static void Run(Action<string> log)
        {
            using (Mutex one = new Mutex(false, @"Global\MELTATRASetup.IpWatch"))
            {
                // A second run waits for the first, so it sees the entries the first has moved.
                try { one.WaitOne(); } catch (AbandonedMutexException) { }
                try { Check(log); }
                finally { one.ReleaseMutex(); }
            }
        }

        static void Check(Action<string> log)
        {
            log("IP 감시 시작: 등록 기록 " + CopierAbbr.RecordPath);
            foreach (CopierAbbr.Record r in CopierAbbr.Records())
            {
                // Kyocera entries carry their kind; SMB "auto" entries were made by CopierAbbr.RegisterSmb
                // and FTP "ftp" ones only for the D series. A non-D copier is refused by the D-series update.
                bool kyocera = r.Kind == "ftp-kyocera" || (r.Kind == "smb" && r.Method == "kyocera");
                bool ftp = r.Kind != "smb";
                if (!kyocera && r.Kind != "ftp" && !(r.Kind == "smb" && r.Method == "auto")) continue;
                // A PC name follows the PC by itself.
                if (!Regex.IsMatch(r.Host, @"^\d{1,3}(\.\d{1,3}){3}$")) continue;
                string pc = CopierAbbr.PcIpFor(r.Copier);
                string what = r.Copier + " [" + r.Name + "] " + (ftp ? "FTP " : "SMB ") + r.Folder;
                if (pc == r.Host) { log("  " + what + ": PC 주소 " + pc + " 그대로예요."); continue; }
                log("  " + what + ": PC 주소가 " + r.Host + " → " + pc + " 로 바뀌어 복합기 주소록을 고칩니다.");
                try
                {
                    string model = kyocera ? KyoceraAddressBook.UpdateHost(r.Copier, ftp, r.Name, r.Folder, r.Host, pc, log)
                        : CopierAbbr.UpdateDSeriesHost(r.Copier, ftp, r.Name, r.Folder, r.Host, pc, log);
                    if (ftp) CopierAbbr.TryRememberFtp(r.Copier, pc, r.Folder, r.Name, r.Kind);
                    else CopierAbbr.Remember(r.Copier, pc, r.Folder, r.Name, r.Method);
                    log("  " + model + " " + what + ": 주소록과 등록 기록을 " + pc + " 로 바꿨어요.");
                }
                catch (Exception ex) { log("  " + what + ": 바꾸지 못했어요. " + ex.Message); }
            }
            log("IP 감시 끝");
        }
    }
}
