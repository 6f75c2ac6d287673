using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    static class CanonMfSmb
    {
        /// <summary>
        /// Both defaults hold the same value; they are public so callers can offer them when no
        /// admin credentials are supplied.
        /// </summary>
        public const string DefaultAdminId = "7000000", DefaultAdminPin = "7000000";
        public static bool IsSupported(string model)
        {
            // Matches MF756, MF756C, MF756CDW or MF750C in any case, only when no letter or digit
            // touches either side. For example "Canon MF756Cdw" matches but "MF7560" does not. A
            // null model is treated as an empty string and returns false.
            return Regex.IsMatch(model ?? "", @"(?i)(?<![A-Z0-9])(?:MF756(?:C(?:DW)?)?|MF750C)(?![A-Z0-9])");
        }
        /// <summary>
        /// Logs in, picks a favorites slot, posts the SMB destination form, then re-reads the
        /// device to confirm the save. It returns a short summary only after that confirmation;
        /// every failure path throws InvalidOperationException and no success text.
        /// </summary>
        public static string RegisterSmb(string ip, string name, string host, string share, string user,
            string password, string adminId, string adminPin, Action<string> log)
        {
            IPAddress address; Uri home;
            // Only IPv4 literals pass. Check() later requires every request host to equal this
            // same ip string, so a host name would be refused there anyway.
            if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("복합기 IPv4 주소를 확인해 주세요.");
            home = new Uri("http://" + ip + "/");
            CanonMfSession session = new CanonMfSession(ip);
            // Only InvalidOperationException codes from the session are translated into user
            // messages; any other exception from Login propagates unchanged.
            try { session.Login(adminId, adminPin); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException(LoginMessage(ex.Message)); }
            log("  MF756 시스템 관리자 로그인 완료 · 즐겨찾기 주소록 확인 중");
            // The address list captured during Login is reused here, so slot selection and the
            // first navigation both rely on that page's form.
            string list = session.AddressBookHtml;
            List<Entry> entries = Entries(list);
            // Only occupied slots whose decoded text equals the name exactly count. One match
            // means edit in place, more than one aborts, and none means a new entry.
            List<Entry> same = entries.Where(x => !x.Empty && x.Name == name).ToList();
            if (same.Count > 1) throw new InvalidOperationException("즐겨찾기에 같은 이름이 여러 개예요. 수정할 번호를 복합기에서 확인해 주세요.");
            bool update = same.Count == 1;
            // For a new entry the lowest-listed empty slot wins. For example, if slots 01 to 03
            // are filled and 04 is empty, the target is 4.
            Entry target = update ? same[0] : entries.FirstOrDefault(x => x.Empty);
            if (target == null) throw new InvalidOperationException("즐겨찾기 01~19번에 빈 번호가 없어요.");

            // Opening the slot first shows which page the device serves for it. That page path is
            // what the next checks inspect before anything is written.
            string detail = Navigate(session, home, list, target.Number);
            if (update)
            {
                if (session.LastUri.AbsolutePath != "/a_file_prop.html") throw new InvalidOperationException("같은 이름의 수신인이 파일(SMB) 형식이 아니에요. 변경하지 않았어요.");
            }
            else if (session.LastUri.AbsolutePath != "/a_new.html") throw new InvalidOperationException("선택한 빈 번호가 그사이 바뀌었어요. 다시 시도해 주세요.");
            // The edit or registration page replaces the navigation result, because BuildBody
            // needs that page's form, token and field limits.
            detail = session.Read(new Uri(home, (update ? "/a_file_edit.html" : "/a_file_regist.html") + "?no=" + target.Number));
            string body = BuildBody(detail, target.Number, update, name, host, share, user, password);
            string save = update ? "/cgi/a_file_edit.cgi" : "/cgi/a_file_regist.cgi";
            log("  MF756 즐겨찾기 " + target.Number.ToString("00") + "번 " + (update ? "수정" : "신규 등록") + " · SMB 암호 함께 저장 중");
            bool answered = false;
            // Any exception, including a timeout, only marks the POST as unanswered. The POST is
            // never retried, so a save the device may already have applied is not sent twice.
            try { session.Post(new Uri(home, save), body); answered = true; }
            catch { log("  저장 응답을 받지 못했어요. 다시 보내지 않고 저장된 값을 확인합니다."); }
            // Saving must not rely on the non-idempotent POST response alone: verify a newly found
            // empty number or the original file entry through the immediately following GETs.
            try
            {
                list = session.Read(new Uri(home, "/a_addresslist.html"));
                // An empty exception here just routes into the catch below, which turns every
                // verification failure into one user-facing message.
                if (!Entries(list).Any(x => x.Number == target.Number && !x.Empty && x.Name == name)) throw new Exception();
                detail = Navigate(session, home, list, target.Number);
                // The entry must open as a file (SMB) property page and show the same name, host,
                // folder and user. The password is checked only as being set, because its value is
                // never shown, so an update whose save got no answer stays unconfirmed.
                if (session.LastUri.AbsolutePath != "/a_file_prop.html" || !VerifyDetail(detail, name, host, share, user) || (update && !answered)) throw new Exception();
            }
            catch { throw new InvalidOperationException("MF756 저장 결과를 확인하지 못했어요. 완료로 처리하지 않았어요. 즐겨찾기 " + target.Number.ToString("00") + "번의 주소·암호 설정을 복합기에서 확인해 주세요."); }
            log("  MF756 즐겨찾기 " + target.Number.ToString("00") + "번 " + (update ? "기존 수신인 수정" : "신규 등록") + " 완료 (PC·폴더·계정·비밀번호 설정 확인)");
            return "Canon MF756 · 즐겨찾기 " + target.Number.ToString("00") + "번 " + (update ? "수정" : "등록");
        }
        private static string LoginMessage(string code)
        {
            // Codes starting with CANON_LOGIN_ include the err=1..3 values seen in a redirect
            // query and CANON_LOGIN_RETURNED. Any other text passes through unchanged.
            if (code.StartsWith("CANON_LOGIN_")) return "MF756 관리자 로그인에 실패했어요. 시스템 관리자 ID/PIN 을 확인해 주세요. (" + code + ")";
            if (code == "CANON_SESSION_UNCONFIRMED") return "MF756 로그인 후 주소록을 열지 못했어요. 다른 사람이 리모트 UI 에 로그인해 있는지 확인해 주세요.";
            return code;
        }
        private static string Attr(string tag, string name) { return CanonAddressBook.Attribute(tag, name); }
        private static string Text(string html)
        {
            // Tags become spaces before decoding, so adjacent cells do not run together; entities
            // such as &amp; are decoded last.
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Trim();
        }
        private static string Input(string html, string name)
        {
            foreach (Match m in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
                if (Attr(m.Value, "name") == name) return m.Value;
            return null;
        }
        private static string Form(string html, string action)
        {
            // Only the opening tag's action is compared, and it must match exactly. A missing form
            // throws with the message about a changed form or an expired session.
            foreach (Match m in Regex.Matches(html, @"<form\b[^>]*>.*?</form\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                if (Attr(m.Value.Substring(0, m.Value.IndexOf('>') + 1), "action") == action) return m.Value;
            throw new InvalidOperationException("MF756 입력 양식이 다르거나 로그인 세션이 만료됐어요. 저장하지 않았어요.");
        }
        private static List<KeyValuePair<string, string>> Hidden(string form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Only inputs whose type attribute is exactly "hidden" are collected. Their order is
            // kept as it appears in the form.
            foreach (Match m in Regex.Matches(form, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
                if (Attr(m.Value, "type") == "hidden") fields.Add(new KeyValuePair<string, string>(Attr(m.Value, "name"), Attr(m.Value, "value")));
            return fields;
        }
        private static void Set(List<KeyValuePair<string, string>> fields, string key, string value)
        {
            // All earlier pairs with the key are removed and the new one goes last, so a replaced
            // field also moves to the end of the body.
            fields.RemoveAll(x => x.Key == key);
            fields.Add(new KeyValuePair<string, string>(key, value));
        }
        private static string Encode(List<KeyValuePair<string, string>> fields)
        {
            // Both keys and values are percent-encoded with EscapeDataString; a space becomes %20,
            // not +.
            return string.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)).ToArray());
        }
        internal sealed class Entry { public int Number; public string Name; public bool Empty; }
        internal static List<Entry> Entries(string html)
        {
            var entries = new List<Entry>();
            // Requires the address-list form to be present; otherwise Form throws, so a login or
            // error page is never parsed as the list.
            Form(html, "/cgi/m_addresslist.cgi");
            foreach (Match row in Regex.Matches(html, @"<tr\b[^>]*>.*?</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // Rows without an addressListLink call, such as headers, are skipped.
                Match link = Regex.Match(row.Value, @"addressListLink\((\d+)\)");
                if (!link.Success) continue;
                int number = int.Parse(link.Groups[1].Value);
                MatchCollection ms = Regex.Matches(row.Value, @"<a\b[^>]*addressListLink\(\d+\)[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // A row needs at least two such links, and the name is read from the last one.
                if (ms.Count < 2) throw new InvalidOperationException("MF756 주소록 이름을 읽지 못했어요.");
                string name = Text(ms[ms.Count - 1].Groups[1].Value);
                if (entries.Any(x => x.Number == number)) throw new InvalidOperationException("MF756 주소록 번호가 중복되어 중단했어요.");
                // A slot counts as empty only when the row shows the dot image and its name reads
                // "미등록"; either alone leaves it occupied.
                entries.Add(new Entry { Number = number, Name = name, Empty = row.Value.Contains("/media/ad_dot.png") && name == "미등록" });
            }
            // The page must list exactly 19 distinct slots numbered 1 to 19, so a partial or paged
            // list stops the whole process before any save.
            if (entries.Count != 19 || entries.Any(x => x.Number < 1 || x.Number > 19)) throw new InvalidOperationException("MF756 즐겨찾기 01~19번 전체를 확인하지 못했어요. 저장하지 않았어요.");
            return entries;
        }
        private static string Navigate(CanonMfSession session, Uri home, string list, int number)
        {
            // Posts the list form's own hidden fields back, with i2200 set to the slot number. The
            // device then answers with that slot's page, and session.LastUri records which one it
            // is.
            var fields = Hidden(Form(list, "/cgi/m_addresslist.cgi"));
            Set(fields, "i2200", number.ToString());
            return session.Post(new Uri(home, "/cgi/m_addresslist.cgi"), Encode(fields));
        }
        internal static string BuildBody(string html, int number, bool update, string name, string host, string share, string user, string password)
        {
            string action = update ? "/cgi/a_file_edit.cgi" : "/cgi/a_file_regist.cgi";
            string form = Form(html, action);
            var fields = Hidden(form);
            // The form must carry a non-empty iToken and a "no" field equal to the target slot. A
            // page served for another slot is refused.
            if (!fields.Any(x => x.Key == "iToken" && !string.IsNullOrEmpty(x.Value)) ||
                !fields.Any(x => x.Key == "no" && x.Value == number.ToString()))
                throw new InvalidOperationException("MF756 주소록 번호·인증 정보를 확인하지 못했어요.");
            // The keys are the form input names that receive the display name, host, folder, user
            // and password in that order.
            var values = new Dictionary<string, string> { { "i2021", name }, { "i2032", host }, { "i2042", share }, { "i2052", user }, { "i2062", password } };
            foreach (var pair in values)
            {
                string input = Input(form, pair.Key);
                int max;
                string v = pair.Value;
                // Each input must exist, not be disabled, and declare a numeric maxlength that the
                // value fits. For example, with maxlength 24, a 25-character host throws. Blank
                // values and values with CR, LF or NUL are also refused.
                if (input == null || Regex.IsMatch(input, @"\bdisabled\b") || !int.TryParse(Attr(input, "maxlength"), out max)
                    || v.Length > max || string.IsNullOrWhiteSpace(v) || v.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                    throw new InvalidOperationException("MF756 입력 항목의 길이나 상태를 확인해 주세요: " + pair.Key);
                Set(fields, pair.Key, pair.Value);
            }
            Match proto = Regex.Match(form, @"<select\b[^>]*name=[""']i2091[""'][^>]*>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A new entry needs the i2091 select to offer value 4 labelled Windows (SMB). An edit
            // only needs that label somewhere in the form.
            if (!update && (!proto.Success || !Regex.IsMatch(proto.Value, @"value=[""']4[""'][^>]*>\s*Windows\s*\(SMB\)", RegexOptions.IgnoreCase)))
                throw new InvalidOperationException("MF756 Windows(SMB) 프로토콜 항목을 확인하지 못했어요.");
            if (update && !Regex.IsMatch(form, @"Windows\s*\(SMB\)", RegexOptions.IgnoreCase))
                throw new InvalidOperationException("기존 수신인이 SMB 형식인지 확인하지 못했어요.");
            // When the select is present, value 4 is sent for both new entries and edits.
            if (proto.Success) Set(fields, "i2091", "4");
            bool ssl = false;
            // This match has no IgnoreCase, so only a lowercase input tag counts here.
            foreach (Match input in Regex.Matches(form, @"<input\b[^>]*>"))
                if (Attr(input.Value, "name") == "i2080" && Attr(input.Value, "type") == "checkbox" && Attr(input.Value, "value") == "1") ssl = true;
            if (!ssl) throw new InvalidOperationException("MF756 비밀번호 설정 항목을 확인하지 못했어요.");
            // The body ends with i2080=0 followed by i2080=1, with both pairs sent in that order.
            Set(fields, "i2080", "0");
            fields.Add(new KeyValuePair<string, string>("i2080", "1"));
            return Encode(fields);
        }
        internal static bool VerifyDetail(string html, string name, string host, string share, string user)
        {
            var found = new Dictionary<string, string>();
            foreach (Match row in Regex.Matches(html, @"<tr\b[^>]*>.*?</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                MatchCollection cells = Regex.Matches(row.Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Only two-cell rows are read. The label loses whitespace and colons, so "호스트명 :"
                // becomes "호스트명". A later row with the same label overwrites an earlier one.
                if (cells.Count == 2) found[Regex.Replace(Text(cells[0].Groups[1].Value), @"[\s:]", "")] = Text(cells[1].Groups[1].Value);
            }
            Func<string, string, bool> Match = (k, v) => found.ContainsKey(k) && found[k] == v;
            // The password row must read "설정함"; its value itself is never compared.
            return Match("명칭", name) && Match("호스트명", host) && Match("폴더경로", share) &&
                Match("사용자명", user) && Match("비밀번호", "설정함");
        }
    }

    class CanonMfSession
    {
        private readonly string host;
        /// <summary>
        /// One cookie container is shared by every request, which keeps the login session alive
        /// across Read and Post calls.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Set from every response, including redirect hops, so after a call it holds the final
        /// page's URI.
        /// </summary>
        internal Uri LastUri;
        /// <summary>
        /// Filled only by Login; RegisterSmb reads it right after logging in.
        /// </summary>
        internal string AddressBookHtml;
        public CanonMfSession(string address) { host = address; }
        internal static bool IsLogin(string html)
        {
            return Regex.IsMatch(html, @"<form\b[^>]*action\s*=\s*[""'][^""']*checkLogin\.cgi", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Throws unless the scheme is http or https, the host equals the constructor address, and
        /// no user info is present. Every first request and every redirect target passes through
        /// here.
        /// </summary>
        private void Check(Uri u) { if (!(u.Scheme == "http" || u.Scheme == "https") || u.Host != host || u.UserInfo.Length > 0) throw new Exception("다른 장비로 연결할 수 없어요."); }
        public string Read(Uri u) { return Request(u, null, 0); }
        internal string Post(Uri u, string body) { return Request(u, body, 0); }
        private string Request(Uri u, string body, int redirects)
        {
            // Redirects are followed by recursion. Depths 0 to 5 are allowed, so at most five
            // redirects are followed before the sixth throws.
            Check(u); if (redirects > 5) throw new Exception("이동 횟수 초과");
            var r = (HttpWebRequest)WebRequest.Create(u);
            r.UserAgent = "Mozilla/5.0";
            r.ServicePoint.Expect100Continue = false;
            // Every request, including later GETs and POSTs, sends the login page as Referer.
            r.Referer = "http://" + host + "/login.html";
            r.Proxy = null;
            r.CookieContainer = cookies;
            // Redirects are handled manually below, so each Location is checked and counted before
            // it is followed.
            r.AllowAutoRedirect = false;
            r.Timeout = 6000;
            r.ReadWriteTimeout = 6000;
            if (body != null)
            {
                r.Method = "POST";
                r.ContentType = "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentLength = b.Length;
                using (Stream q = r.GetRequestStream()) { q.Write(b, 0, b.Length); }
            }
            using (var res = (HttpWebResponse)r.GetResponse())
            {
                LastUri = res.ResponseUri;
                // Checked on every hop, so an err=1, err=2 or err=3 in a redirected URL becomes a
                // CANON_LOGIN_ code that LoginMessage recognises.
                Match rejected = Regex.Match(LastUri.Query, @"(?:[?&])err=([123])(?:&|$)");
                if (rejected.Success) throw new InvalidOperationException("CANON_LOGIN_" + rejected.Groups[1].Value);
                int code = (int)res.StatusCode;
                if (code >= 300 && code < 400)
                {
                    var next = new Uri(u, res.Headers["Location"]);
                    Check(next);
                    if (u.Scheme == "https" && next.Scheme != "https") throw new Exception("보안 연결 변경");
                    // A 301, 302 or 303 after a POST is followed as a GET without the body. A 307
                    // or 308 would require resending the body, so it aborts instead.
                    if (body != null && (code == 307 || code == 308)) throw new Exception("로그인 재전송 중단");
                    return Request(next, null, redirects + 1);
                }
                // Any final status other than 200 is rejected here.
                if (code != 200) throw new Exception("응답 오류");
                using (Stream s = res.GetResponseStream(), m = new MemoryStream())
                {
                    byte[] buf = new byte[8192]; int n;
                    // The body is capped at 1 MiB (1,048,576 bytes); crossing it throws instead of
                    // returning a truncated page.
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) { if (m.Length + n > 1 << 20) throw new Exception("응답 크기 초과"); m.Write(buf, 0, n); }
                    return Encoding.UTF8.GetString(((MemoryStream)m).ToArray());
                }
            }
        }
        internal static string LoginBody(string html, Uri page, string user, string password, out Uri target)
        {
            foreach (Match formMatch in Regex.Matches(html, @"<form\b[^>]*>.*?</form\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string opening = formMatch.Value.Substring(0, formMatch.Value.IndexOf('>') + 1);
                string action = CanonAddressBook.Attribute(opening, "action");
                Uri uri;
                // Only a POST form whose action resolves to /checkLogin.cgi on the same scheme and
                // host as the page, with no user info, is a candidate.
                if (!Uri.TryCreate(page, action, out uri) || uri.AbsolutePath != "/checkLogin.cgi" || uri.Host != page.Host ||
                    uri.UserInfo.Length > 0 || uri.Scheme != page.Scheme || !string.Equals(CanonAddressBook.Attribute(opening, "method"), "post", StringComparison.OrdinalIgnoreCase))
                    continue;
                var fields = new Dictionary<string, string>(); string method = null; bool account = false, secret = false;
                foreach (Match input in Regex.Matches(formMatch.Value, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
                {
                    string n = CanonAddressBook.Attribute(input.Value, "name"), t = CanonAddressBook.Attribute(input.Value, "type"), v = CanonAddressBook.Attribute(input.Value, "value");
                    if (n == "i0014" && t.Equals("text", StringComparison.OrdinalIgnoreCase)) account = true;
                    if (n == "i0016" && t.Equals("password", StringComparison.OrdinalIgnoreCase)) secret = true;
                    // A radio input with no value attribute text is sent as "on".
                    if (n == "i0012" && t.Equals("radio", StringComparison.OrdinalIgnoreCase)) method = v.Length == 0 ? "on" : v;
                    if (t.Equals("hidden", StringComparison.OrdinalIgnoreCase) && n.Length > 0) fields[n] = v;
                }
                // A form lacking the text account field, the password field or the radio choice is
                // skipped, and the next form is tried.
                if (!account || !secret || method == null) continue;
                // User input overrides any hidden field with the same name.
                fields["i0012"] = method; fields["i0014"] = user; fields["i0016"] = password;
                var parts = new List<string>();
                foreach (var p in fields) parts.Add(Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
                target = uri;
                return string.Join("&", parts.ToArray());
            }
            target = null; throw new Exception("MF756 로그인 양식을 찾지 못했어요. (지원하지 않는 리모트 UI)");
        }
        public void Login(string user, string password)
        {
            var home = new Uri("http://" + host + "/");
            string body = Read(home), loginBody; Uri loginUri;
            loginBody = LoginBody(body, home, user, password, out loginUri);
            string result = Request(loginUri, loginBody, 0);
            // If the answer still contains a login form, the credentials were not accepted, and
            // the login aborts before the address list is requested.
            if (IsLogin(result)) throw new InvalidOperationException("CANON_LOGIN_RETURNED");
            AddressBookHtml = Read(new Uri("http://" + host + "/a_addresslist.html"));
            // A stale/rival session can make the next GET a non-redirected login page.
            // Never accept that HTML as the address list, and never attempt to save after it.
            if (IsLogin(AddressBookHtml) || AddressBookHtml.IndexOf("a_", StringComparison.OrdinalIgnoreCase) < 0) throw new InvalidOperationException("CANON_SESSION_UNCONFIRMED");
        }
    }
}
