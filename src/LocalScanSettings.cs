using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>Path rules for the scan folder, written for Windows drive paths as plain strings so they hold the same everywhere.</summary>
    static class LocalScanSettings
    {
        static readonly Regex Reserved = new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A folder on a drive of this PC, written the way Windows writes it: "c:/scan/" gives "C:\scan", "C:" gives
        /// "C:\". A network path, a relative path or a name Windows refuses throws with a Korean message.
        /// </summary>
        public static string LocalPath(string path)
        {
            string p = (path ?? "").Trim().Replace('/', '\\');
            if (p.StartsWith(@"\\")) throw new Exception("네트워크 경로는 쓸 수 없어요. 이 PC의 폴더를 입력해 주세요. (예: C:\\Scan)");
            // "C:Scan" is relative to drive C's current folder, so the drive must be followed by '\' or nothing.
            if (!Regex.IsMatch(p, @"^[A-Za-z]:(\\|$)")) throw new Exception("저장 폴더는 드라이브부터 입력해 주세요. (예: C:\\Scan)");
            var parts = new List<string>();
            foreach (string name in p.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Windows silently drops a trailing dot or space, which would make a different folder than typed.
                if (name.Trim('.').Length == 0 || name.EndsWith(".") || name.EndsWith(" ") || Regex.IsMatch(name, "[<>:\"|?*\\x00-\\x1f]") || Reserved.IsMatch(name))
                    throw new Exception("'" + name + "'은(는) 폴더 이름으로 쓸 수 없어요. 저장 폴더를 확인해 주세요.");
                parts.Add(name);
            }
            return char.ToUpperInvariant(p[0]) + @":\" + string.Join(@"\", parts);
        }

        /// <summary>Whether both name the same local folder (Windows paths ignore case); false when either is not one.</summary>
        public static bool SamePath(string a, string b)
        {
            try { return string.Equals(LocalPath(a), LocalPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
