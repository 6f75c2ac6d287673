using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PrinterSetup
{
    class ScanShareResult
    {
        public string Path;
        public List<string> Notes = new List<string>();
    }

    /// <summary>The SMB side of [스캔 폴더 만들기]: account, folder, rights, share, firewall, legacy signing, shortcut.</summary>
    static class ScanShare
    {
        const string SigningKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";

        public static ScanShareResult Run(string path, string share, string user, string pass, bool shortcut, bool legacy, Action<string> log)
        {
            var r = new ScanShareResult { Path = LocalScanSettings.LocalPath(path) };
            Step("스캔 계정을 준비하지 못했어요", log, delegate { ScanCommon.EnsureUser(user, pass, log); });
            Step("저장 폴더를 만들거나 권한을 주지 못했어요", log, delegate { ScanCommon.PrepareFolder(r.Path, user, log); });
            string old = null;
            Step("공유 폴더를 만들지 못했어요", log, delegate
            {
                // The screen asked before moving a share of this name, so an existing one is replaced.
                old = Native.SharePath(share);
                if (old != null) ScanCommon.Run("net", "share " + share + " /delete /y");
                ScanCommon.Run("net", ShareArgs(share, r.Path, user));
                log("공유: \\\\" + Environment.MachineName + "\\" + share + " → " + r.Path);
            });
            if (old != null && !LocalScanSettings.SamePath(old, r.Path)) r.Notes.Add("'" + share + "' 공유가 가리키던 폴더를 " + old + " 에서 " + r.Path + " (으)로 바꿨어요.");
            Step("방화벽에서 파일 공유를 열지 못했어요", log, delegate { ScanCommon.OpenFirewall("MELTATRA SMB 스캔", "445", log); });
            if (legacy)
                Step("구형 복합기 호환 설정을 하지 못했어요", log, delegate
                {
                    // Old copiers cannot sign SMB packets; Windows applies this only after a restart.
                    if (Convert.ToInt32(Registry.GetValue(SigningKey, "RequireSecuritySignature", 0)) == 0) return;
                    Registry.SetValue(SigningKey, "RequireSecuritySignature", 0, RegistryValueKind.DWord);
                    r.Notes.Add("구형 복합기 호환(SMB 서명 요구 해제)은 PC를 다시 시작한 뒤 적용돼요.");
                });
            if (shortcut && !ScanCommon.Shortcut("스캔 폴더", r.Path)) r.Notes.Add("바탕화면 바로가기는 만들지 못했어요. 저장 폴더: " + r.Path);
            return r;
        }

        /// <summary>Runs one Windows step; its failure becomes a Korean sentence that names the step and keeps the cause.</summary>
        internal static void Step(string failure, Action<string> log, Action step)
        {
            try { step(); }
            catch (Exception ex) { throw new Exception(failure + ".\r\n" + ex.Message); }
        }

        /// <summary>
        /// "net share" arguments: only the scan account, with change rights. A path with spaces is quoted; a drive root
        /// ("C:\") never has one, so its backslash never escapes a closing quote.
        /// </summary>
        internal static string ShareArgs(string share, string path, string user)
        {
            return "share " + share + "=" + (path.Contains(" ") ? "\"" + path + "\"" : path)
                + " /GRANT:" + Environment.MachineName + "\\" + user + ",CHANGE /REMARK:\"MELTATRA scan\"";
        }
    }
}
