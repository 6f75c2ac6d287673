using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>
    /// The diagnostics ZIP that support asks for when a copier refuses a registration: what the copier is and how its
    /// web pages are built, read with GET only, plus the program log, with personal values masked.
    /// </summary>
    static class DiagnosticReport
    {
        public static bool CanUpload { get { return Settings.DiagnosticsUploadUrl.Length > 0; } }

        public static string Collect(string copier, string feature, string error, string logPath, Action<string> log)
        {
            // The version looks like an address to the mask, so the header stays outside it.
            string header = "프로그램: " + typeof(DiagnosticReport).Assembly.GetName().Version + "\r\nOS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64비트)" : " (32비트)") + "\r\n";
            var report = new StringBuilder();
            report.AppendLine("기능: " + feature);
            report.AppendLine("오류: " + error);
            report.AppendLine("복합기: " + copier);
            DeviceInfo device = null;
            try { device = Snmp.Query(copier, Settings.SnmpCommunity); } catch (Exception ex) { report.AppendLine("SNMP 오류: " + ex.Message); }
            // sysDescr carries the firmware version on most copiers, so it is kept whole.
            if (device != null)
                report.AppendLine("SNMP 모델: " + device.ModelText + "\r\nsysDescr: " + device.SysDescr + "\r\nhrDeviceDescr: " + device.HrDescr);
            else report.AppendLine("SNMP 응답 없음");

            var pages = new StringBuilder();
            var queue = new List<string> { "http://" + copier + "/" };
            // The start page and the frames it names, one level deep: enough to see which web interface it is.
            for (int i = 0; i < queue.Count && i < 8; i++)
            {
                string url = queue[i], html;
                try { html = Get(url); }
                catch (Exception ex) { pages.AppendLine("== " + url + "\r\n" + ex.Message); continue; }
                pages.AppendLine("== " + url);
                pages.AppendLine(Structure(html));
                if (i > 0) continue;
                foreach (Match m in Regex.Matches(html, "<i?frame\\b[^>]*?\\bsrc\\s*=\\s*[\"']?([^\"' >]+)", RegexOptions.IgnoreCase))
                {
                    Uri next;
                    if (Uri.TryCreate(new Uri(url), WebUtility.HtmlDecode(m.Groups[1].Value), out next) && next.Host == copier && !queue.Contains(next.AbsoluteUri))
                        queue.Add(next.AbsoluteUri);
                }
            }

            string logText = "";
            try { if (logPath != null && File.Exists(logPath)) using (var r = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) logText = r.ReadToEnd(); }
            catch (Exception ex) { logText = "기록을 읽지 못했어요: " + ex.Message; }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string zip = Path.Combine(desktop, "복합기진단_" + copier.Replace(':', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Add(archive, "report.txt", header + Mask(report.ToString(), copier));
                Add(archive, "web.txt", Mask(pages.ToString(), copier));
                Add(archive, "log.txt", Mask(logText, copier));
            }
            if (log != null) log("진단 정보 저장: " + zip);
            return zip;
        }

        public static string Upload(string path)
        {
            var req = (HttpWebRequest)WebRequest.Create(Settings.DiagnosticsUploadUrl);
            req.Method = "POST";
            req.Proxy = null;
            req.Timeout = 30000;
            req.ContentType = "application/zip";
            req.Headers["X-File-Name"] = Uri.EscapeDataString(Path.GetFileName(path));
            byte[] body = File.ReadAllBytes(path);
            req.ContentLength = body.Length;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd().Trim();
            }
            catch (WebException ex) { throw new IOException("진단 정보를 보내지 못했어요. (" + ex.Message + ")"); }
        }

        static string Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Proxy = null;
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
                using (resp) using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// The page's tags with their attribute names and the attributes that tell how it is built (id, name, type, action,
        /// src, href, method); every text and every value is left out, so no address-book entry leaves the PC.
        /// </summary>
        internal static string Structure(string html)
        {
            var sb = new StringBuilder();
            foreach (Match tag in Regex.Matches(html ?? "", "<([A-Za-z][A-Za-z0-9]*)([^>]*)>"))
            {
                sb.Append('<').Append(tag.Groups[1].Value.ToLowerInvariant());
                foreach (Match a in Regex.Matches(tag.Groups[2].Value, "([A-Za-z_:][-A-Za-z0-9_:.]*)\\s*(?:=\\s*(\"[^\"]*\"|'[^']*'|[^\\s\"'>]+))?"))
                {
                    string name = a.Groups[1].Value.ToLowerInvariant();
                    bool keep = Array.IndexOf(new[] { "id", "name", "type", "action", "src", "href", "method", "data-bind" }, name) >= 0;
                    sb.Append(' ').Append(name);
                    if (keep && a.Groups[2].Success) sb.Append("=\"").Append(a.Groups[2].Value.Trim('"', '\'')).Append('"');
                }
                sb.Append(">\r\n");
            }
            // Scripts hold the address-book data on several web interfaces; only their variable names are kept.
            foreach (Match v in Regex.Matches(html ?? "", "\\bvar\\s+([A-Za-z_$][\\w$]*)"))
                sb.Append("var ").Append(v.Groups[1].Value).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Hides passwords, e-mail addresses, address-book names, this PC's name and addresses, and paths.</summary>
        internal static string Mask(string text, string copier)
        {
            string s = text ?? "";
            s = Regex.Replace(s, "(?i)\\b(pass(word|wd)?|pwd|pin|pw)\\b(\\s*[=:]\\s*|\"\\s*:\\s*\")[^\\s&,;\"')]*", "$1$3[암호]");
            s = Regex.Replace(s, "(암호|비밀번호|PIN)(\\s*[:=]?\\s*)[^\\s,)]+", "$1$2[암호]");
            s = Regex.Replace(s, "[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)+", "[이메일]");
            s = Regex.Replace(s, "(이름|계정)(\\s*[:=]?\\s*)\\[?[^\\s,)\\]]+\\]?", "$1$2[가림]");
            // Address-book names are logged in brackets, and by the GX7000 as "NN번 name → email"; the tokens above and the copier stay.
            s = Regex.Replace(s, "\\[([^\\[\\]\\r\\n]+)\\]", m => Array.IndexOf(new[] { "암호", "이메일", "가림", copier }, m.Groups[1].Value) >= 0 ? m.Value : "[가림]");
            s = Regex.Replace(s, "(\\d번 )[^\\[\\r\\n→]+ → ", "$1[가림] → ");
            // A folder name may hold spaces; the last part of the path may not, so the sentence after it survives.
            s = Regex.Replace(s, "\\\\\\\\[^\\s,)\"']+|\\b[A-Za-z]:\\\\(?:[^\\\\\\r\\n,)\"']*\\\\)*[^\\\\\\s,)\"']*", "[경로]");
            s = Regex.Replace(s, "\\b\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\b", m => m.Value == copier ? m.Value : "[주소]");
            foreach (string own in new[] { Environment.MachineName, Environment.UserName })
                if (own.Length > 1) s = Regex.Replace(s, Regex.Escape(own), "[PC]", RegexOptions.IgnoreCase);
            return s;
        }

        static void Add(ZipArchive archive, string name, string text)
        {
            using (var w = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
    }
}
