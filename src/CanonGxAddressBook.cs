/*
 * Registers an e-mail address in a Canon GX7000's 100-slot address book over the device's HTTPS
 * remote UI. RegisterEmail validates its input and opens a GxSession, which logs in (with a
 * SHA-256-hashed password when the device asks for one) and keeps the SBID token and cookies. It
 * then reads every page through List, refuses a duplicate name, writes to the first empty slot and
 * reads that slot back to confirm. Names travel as comma-separated character codes
 * (ToMpss/FromMpss). Responses are tag-delimited text that Tag and ParseList pick apart with
 * regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>
    /// 캐논 GX7000 이메일 주소록 — 리모트 UI 관리자 세션(SBID)으로 주소를 읽고 등록합니다.
    /// </summary>
    internal static class CanonGxAddressBook
    {
        /// <summary>
        /// Total device slots. List reads them in pages of 10 starting at 1, 11, …, 91.
        /// </summary>
        private const int Slots = 100;

        public static bool IsSupported(string model)
        {
            // The word boundaries make "Canon GX7000 series" match and "GX70001" not match. A null
            // model gives false.
            return Regex.IsMatch(model ?? "", @"\bGX7000\b", RegexOptions.IgnoreCase);
        }

        public static void ValidateEmail(string name, string email)
        {
            // A name must be 1–16 printable ASCII characters. An address must be at most 60
            // characters of non-space printable ASCII on both sides of an @, and because @ is
            // itself allowed, "a@b@c" also passes.
            if (string.IsNullOrEmpty(name) || name.Length > 16 || !Regex.IsMatch(name, @"^[\x20-\x7E]+$"))
                throw new ArgumentException("GX7000 주소록 이름은 영문·숫자 1~16자로 입력하세요. (한글은 장비에서 지원하지 않아요)");
            if (string.IsNullOrEmpty(email) || email.Length > 60 || !Regex.IsMatch(email, @"^[\x21-\x7E]+@[\x21-\x7E]+$"))
                throw new ArgumentException("GX7000 이메일 주소는 60자 이내 영문 주소로 입력하세요.");
        }

        /// <summary>
        /// "AB" becomes "65,66," with a trailing comma. FromMpss skips empty parts, so the round
        /// trip gives back "AB".
        /// </summary>
        internal static string ToMpss(string s)
        { var b = new StringBuilder(); foreach (char ch in s) b.Append((int)ch).Append(','); return b.ToString(); }
        internal static string FromMpss(string s)
        {
            var b = new StringBuilder();
            foreach (var part in (s ?? "").Split(','))
            {
                if (part.Length == 0) continue;
                int code; if (!int.TryParse(part, out code)) return null;
                // Codes outside 32–126 become '?', so "72,10," decodes to "H?". A non-numeric part
                // makes the whole result null.
                b.Append(code < 32 || code > 126 ? '?' : (char)code);
            }
            return b.ToString();
        }
        public static void ValidateAdminPassword(string password)
        {
            // A null or empty password is allowed and means no password login. Any other password
            // must be 4–32 printable ASCII characters.
            if (!string.IsNullOrEmpty(password) &&
                (password.Length < 4 || password.Length > 32 || !Regex.IsMatch(password, @"^[\x20-\x7E]+$")))
                throw new ArgumentException("GX7000 관리자 암호는 영문·숫자·기호 4~32자예요.");
        }

        /// <summary>대상 복합기의 이메일 주소록에 고유 번호 칸으로 등록합니다.</summary>
        public static string RegisterEmail(string ip, string name, string email, string adminPassword, Action<string> log)
        {
            ValidateEmail(name, email);
            ValidateAdminPassword(adminPassword);
            // step records the current stage so the WebException handler can report where
            // communication failed.
            string step = "복합기 접속";
            try
            {
                var session = new GxSession(ip, adminPassword);
                log("  복합기 확인: 캐논 GX7000 " + ip + " (리모트 UI 관리자 모드" + (session.UsedPassword ? ", 관리자 암호 로그인" : "") + ")");
                step = "주소록 읽기";
                var entries = List(session);
                // The duplicate check is case-insensitive and ignores empty slots. Device numbers
                // are 1-based and displayed minus one, so ADD_NUMBER 5 is shown as "04".
                foreach (var e in entries)
                    if (e.Type != "NO_DATA" && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("같은 이름 [" + name + "] 의 주소가 이미 " +
                            (e.Number - 1).ToString("00") + "번에 있어요. 다른 이름으로 등록하거나 복합기에서 확인해 주세요.");
                // Takes the first empty slot in the order List returned the entries.
                var empty = entries.Find(delegate(Entry e) { return e.Type == "NO_DATA"; });
                if (empty == null) throw new InvalidOperationException("GX7000 이메일 주소록(100개)이 가득 찼어요.");
                step = "주소 저장";
                string result = session.Post("set_mail_address_book.cgi",
                    "SETINFO=0&ADD_TYPE=PERSONAL_DATA&ADD_NUMBER=" + empty.Number +
                    "&ADD_NAME=" + ToMpss(name) + "&MAIL_ADDRESS=" + Uri.EscapeDataString(email));
                if (Tag(result, "RESULT") != "RW_OK") throw new Exception("복합기가 주소 저장을 거부했어요. (" + Tag(result, "RESULT") + ")");
                step = "저장 값 확인";
                var detail = session.Post("get_mail_address_book_detail.cgi",
                    "GETINFO=0&ADD_NUMBER=" + empty.Number);
                // The exact, case-sensitive read-back catches a device that answers RW_OK but
                // stored a changed name or address.
                if (Tag(detail, "RESULT") != "RW_OK" || FromMpss(Tag(detail, "ADD_NAME")) != name || Tag(detail, "MAIL_ADDRESS") != email)
                    throw new Exception("복합기에 저장된 값이 요청과 달라요. 주소록 " + (empty.Number - 1).ToString("00") + "번을 확인해 주세요.");
                log("  GX7000 이메일 주소록 등록 완료: " + (empty.Number - 1).ToString("00") + "번 " + name + " → " + email);
                return "캐논 GX7000 이메일 " + (empty.Number - 1).ToString("00") + "번";
            }
            catch (WebException ex)
            {
                // Only WebException is wrapped with the stage. Validation, duplicate, full-book
                // and rejection exceptions propagate unchanged.
                log("  [GX7000 주소록 등록 오류] 단계=" + step + " : " + ex.Message);
                throw new Exception("복합기와 통신 중 오류가 났어요. (단계: " + step + ", " + ex.Message + ")\r\n복합기 IP와 전원, 리모트 UI 접속을 확인해 주세요.");
            }
        }

        internal static List<Entry> List(GxSession session)
        {
            var list = new List<Entry>();
            // Stops once the page reaches past ADD_TOTAL_NUM, e.g. total 25 stops after start 21 (30 >
            // 25) and total 10 after start 11, so a free slot is read. If the total is unreadable,
            // all 10 pages are read.
            for (int start = 1; start <= Slots; start += 10)
            {
                string result = session.Post("get_mail_address_book.cgi",
                    "GETINFO=0&ALIGNMENT=ID&ADD_NUMBER=" + start);
                if (Tag(result, "RESULT") != "RW_OK")
                    throw new Exception("복합기 주소록을 읽지 못했어요. (" + Tag(result, "RESULT") + ")");
                list.AddRange(ParseList(result));
                int total;
                if (int.TryParse(Tag(result, "ADD_TOTAL_NUM"), out total) && start + 9 > total) break;
            }
            // An RW_OK reply from which no entries parse is treated as a read failure rather than
            // as a full address book.
            if (list.Count == 0) throw new Exception("복합기 주소록을 읽지 못했어요.");
            return list;
        }

        internal static List<Entry> ParseList(string xml)
        {
            var entries = new List<Entry>();
            // Singleline lets a block span lines, and the lazy group keeps each ADDRESS_LIST block
            // separate. Blocks without a numeric ADD_NUMBER are skipped, and an undecodable name
            // becomes "".
            foreach (Match m in Regex.Matches(xml ?? "", @"<ADDRESS_LIST_\d+>(.*?)</ADDRESS_LIST_\d+>", RegexOptions.Singleline))
            {
                int n; if (!int.TryParse(Tag(m.Groups[1].Value, "ADD_NUMBER"), out n)) continue;
                entries.Add(new Entry { Number = n, Name = FromMpss(Tag(m.Groups[1].Value, "ADD_NAME")) ?? "", Type = Tag(m.Groups[1].Value, "ADD_TYPE") });
            }
            return entries;
        }

        internal static string Tag(string xml, string tag)
        {
            // The tag goes into the pattern unescaped, so callers pass plain tag names. Only the
            // first occurrence is used, entities such as &amp; are decoded, and a missing tag
            // yields "".
            Match m = Regex.Match(xml ?? "", "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
        }

        /// <summary>
        /// Number is the device's 1-based slot, and a Type of "NO_DATA" marks an empty slot.
        /// </summary>
        internal class Entry { public int Number; public string Name = ""; public string Type = ""; }
    }

    /// <summary>
    /// Holds one remote-UI session: the base URL, a cookie jar shared by all requests, the
    /// certificate approval and the SBID token that every Post appends.
    /// </summary>
    internal sealed class GxSession
    {
        private readonly string _base;
        private readonly CookieContainer _jar = new CookieContainer();
        private readonly DeviceCertificateTrust.Approval _approval;
        private readonly string _sbid;
        public bool UsedPassword { get; private set; }

        public GxSession(string ip, string adminPassword)
        {
            _base = "https://" + ip + "/";
            // The |= adds TLS 1.2 while keeping the protocols already enabled. The approval must
            // exist before the first Send, because Send's certificate callback reads it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _approval = DeviceCertificateTrust.Prepare(_base);
            string page = Send("rui/login_manager.html", null);
            string sbid = Sbid(page);
            // When the login page already carries an SBID, no password is needed. Otherwise a form
            // posting to sendpw.cgi signals that a password is set.
            if (sbid == null && page.IndexOf("sendpw.cgi", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrEmpty(adminPassword))
                    throw new InvalidOperationException("이 GX7000 은 관리자 암호가 설정돼 있어요. 등록 창의 [관리자 암호] 에 입력한 뒤 다시 시도해 주세요.");
                // The password is sent as the lowercase hex SHA-256 of its UTF-8 bytes, which is
                // 64 characters, together with IDTYPE=2.
                string login = Send("rui/sendpw.cgi", "NAMAE=" + Sha256(adminPassword) + "&IDTYPE=2");
                sbid = Sbid(login);
                if (sbid == null) throw new InvalidOperationException("GX7000 관리자 로그인에 실패했어요. 관리자 암호를 확인해 주세요. (자동으로 다시 시도하지 않았어요)\r\n장비 응답: " + Brief(login));
                UsedPassword = true;
            }
            _sbid = sbid ?? throw new InvalidOperationException("GX7000 관리자 로그인 화면이 예상과 달라요. 리모트 UI 에서 직접 확인해 주세요.");
            // Opening the index with the SBID completes the login before any Post is made.
            Send("rui/index.html", "SBID=" + _sbid);
        }

        private static string Brief(string page)
        {
            // Removes script and style blocks, then all tags, and collapses whitespace. The result
            // is cut to 120 characters plus "...", with the first form action and the page length
            // appended, so the device's reply shows in the error.
            string text = Regex.Replace(Regex.Replace(page ?? "", @"(?is)<(script|style)[^>]*>.*?</\1>", " "), "<[^>]+>", " ");
            text = Regex.Replace(text, @"\s+", " ").Trim();
            Match action = Regex.Match(page ?? "", "action=\"?([^\" >]+)", RegexOptions.IgnoreCase);
            return (text.Length > 120 ? text.Substring(0, 120) + "..." : text)
                + (action.Success ? " [action=" + action.Groups[1].Value + "]" : "")
                + " (" + (page ?? "").Length + "자)";
        }

        private static string Sbid(string page)
        {
            // The SBID is 16–128 hex characters in an input whose name attribute comes before its
            // value.
            Match m = Regex.Match(page ?? "", "name=\"SBID\" value=\"([0-9a-fA-F]{16,128})\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        internal static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(); foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public string Post(string cgi, string body)
        {
            string page = Send("rui/" + cgi, body + "&SBID=" + _sbid);
            // A SES_ERR_URL element in the reply means the device has dropped the session.
            if (page.IndexOf("<SES_ERR_URL>", StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException("GX7000 리모트 UI 세션이 끊겼어요. 다른 사람이 리모트 UI 를 사용 중인지 확인한 뒤 다시 시도해 주세요.");
            return page;
        }

        private string Send(string path, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create(_base + path);
            req.Proxy = null; req.Timeout = 20000; req.ReadWriteTimeout = 20000;
            // The shared jar carries cookies from the login into later requests.
            req.CookieContainer = _jar;
            req.AllowAutoRedirect = true;
            req.Referer = _base + "rui/index.html";
            // With an approval, only a certificate whose fingerprint matches the approved one is
            // accepted, whatever the chain errors. Without one, normal validation must pass.
            req.ServerCertificateValidationCallback = delegate(object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                return _approval != null
                    ? cert != null && DeviceCertificateTrust.Fingerprint(cert.GetRawCertData()) == _approval.Fingerprint
                    : errors == SslPolicyErrors.None;
            };
            if (body != null)
            {
                req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded";
                // ASCII encoding turns any non-ASCII character into '?', which is why callers
                // restrict their values to ASCII.
                byte[] bytes = Encoding.ASCII.GetBytes(body); req.ContentLength = bytes.Length;
                using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
