using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>
    /// Canon iR-ADV address book through the Remote UI: entries go to the one-touch list (book 11).
    /// The list page carries the book sizes (AdrsBookList), the rows (adrsList) and one checkbox per
    /// entry; each entry opens as a form that posts to /abook_save.cgi.
    /// </summary>
    static class CanonAddressBook
    {
        const string ListPath = "/abook_list.html?AID=11", EntryPath = "/abook_entry.html?AID=11", SavePath = "/abook_save.cgi";
        static readonly string[] Supported = { "C3320", "C3325", "C3326", "C3330", "C3520", "C3525", "C3530", "C3720", "C3725", "C3730" };
        static readonly string[] Compatibility = { "C3822", "C3826", "C3830", "C3835", "C3922", "C3926", "C3930", "C3935" };
        static readonly char[] Control = { '\r', '\n', '\0' };
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "nm", "이름" }, { "ot", "원터치 이름" }, { "host", "호스트" }, { "path", "폴더 경로" }, { "port", "포트" },
            { "user", "사용자 이름" }, { "pass", "비밀번호" }, { "mail", "이메일 주소" }
        };

        /// <summary>One Remote UI session (its cookies) and the model the top page names.</summary>
        internal sealed class Client
        {
            readonly string _base;
            readonly CookieContainer _cookies = new CookieContainer();
            public string ModelName { get; internal set; }
            internal Client(string ip) { _base = "http://" + ip; }

            /// <summary>Redirects are not followed: on a book page one means the device wants a login.</summary>
            internal string Send(string path, string body, out int status)
            {
                try
                {
                    var r = (HttpWebRequest)WebRequest.Create(_base + path);
                    r.AllowAutoRedirect = false;
                    r.Proxy = null;
                    r.CookieContainer = _cookies;
                    r.Timeout = r.ReadWriteTimeout = 8000;
                    r.ServicePoint.Expect100Continue = false;
                    if (body != null)
                    {
                        r.Method = "POST";
                        r.ContentType = "application/x-www-form-urlencoded";
                        byte[] b = Encoding.UTF8.GetBytes(body);
                        r.ContentLength = b.Length;
                        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                    }
                    HttpWebResponse res;
                    try { res = (HttpWebResponse)r.GetResponse(); }
                    catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
                    using (res)
                    using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    {
                        status = (int)res.StatusCode;
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException ex) { throw new InvalidOperationException("복합기 웹 화면에 연결하지 못했어요. (" + ex.Message + ")"); }
            }

            internal string Page(string path)
            {
                int status;
                string html = Send(path, null, out status);
                if (status == 302) throw new InvalidOperationException("복합기가 주소록 대신 로그인 화면을 보여 줬어요. 관리자 로그인이 필요한 기종이에요.");
                if (status != 200) throw new InvalidOperationException("복합기 주소록 화면을 열지 못했어요. (응답 " + status + ")");
                return html;
            }
        }

        /// <summary>
        /// Opens the Remote UI. A null password reads the book as a general user; any other value
        /// (also "") logs in with that account first.
        /// </summary>
        public static Client Connect(string ip, string password, string user)
        {
            var client = new Client(ip);
            int status;
            string top = client.Send("/", null, out status);
            Match model = Regex.Match(top, "id=[\"']deviceName[\"'][^>]*>([^<]+)<", RegexOptions.IgnoreCase);
            string login = status == 200 && model.Success && Regex.IsMatch(top, "<title>[^<]*Remote UI", RegexOptions.IgnoreCase) ? Form(top, "/login") : null;
            if (login == null) throw new NotSupportedException("캐논 리모트 UI 화면이 아니라서 이 주소는 자동 등록을 지원하지 않아요.");
            client.ModelName = WebUtility.HtmlDecode(model.Groups[1].Value).Trim();
            if (password == null) return client;
            var fields = Hidden(login);
            fields["user"] = user;
            fields["password"] = password;
            client.Send("/login", Encode(fields), out status);
            // A good login answers with a redirect; a bad one shows the login page again.
            if (status != 302) throw new InvalidOperationException("캐논 관리자 로그인에 실패했어요. 관리자 아이디와 비밀번호를 확인해 주세요.");
            return client;
        }

        /// <summary>
        /// SMB entry in the one-touch list: a new one, or the one same-named SMB entry updated.
        /// checkOnly reads the book and the form and checks every value without saving (pass may then be null).
        /// </summary>
        public static string Register(Client client, string name, string host, string share, string user, string pass, Action<string> log, bool checkOnly)
        {
            var values = new List<KeyValuePair<string, string>> { Pair("nm", name), Pair("ot", name), Pair("host", host), Pair("path", share), Pair("user", user), Pair("pass", pass ?? "") };
            return Save(client, "smb", "SMB", name, values, log, checkOnly);
        }

        public static string RegisterSmb(string ip, string name, string host, string share, string user, string pass, Action<string> log, string adminPassword)
        {
            return Register(Connect(ip, adminPassword, "Administrator"), name, host, share, user, pass, log, false);
        }

        public static string RegisterFtp(string ip, string name, string host, int port, string root, string user, string pass, Action<string> log)
        {
            ValidateFtp(name, host, port, root, user, pass);
            var values = new List<KeyValuePair<string, string>> { Pair("nm", name), Pair("ot", name), Pair("host", host), Pair("port", port.ToString()), Pair("path", root), Pair("user", user), Pair("pass", pass) };
            return Save(Connect(ip, null, "Administrator"), "ftp", "FTP", name, values, log, false);
        }

        public static string RegisterEmail(string ip, string name, string email, Action<string> log)
        {
            ValidateEmail(name, email);
            var values = new List<KeyValuePair<string, string>> { Pair("nm", name), Pair("ot", name), Pair("mail", email) };
            return Save(Connect(ip, null, "Administrator"), "email", "이메일", name, values, log, false);
        }

        public static void ValidateFtp(string name, string host, int port, string root, string user, string pass)
        {
            Need(name, 32, "주소록 이름");
            Need(host, 128, "받을 PC");
            if (port < 1 || port > 65535) throw new ArgumentException("FTP 포트는 1~65535 사이로 입력해 주세요.");
            Need(root, 255, "FTP 경로");
            Need(user, 64, "FTP 계정");
            if (pass == null || pass.Length > 64 || pass.IndexOfAny(Control) >= 0) throw new ArgumentException("FTP 비밀번호는 64자 이하로 입력해 주세요.");
        }

        public static void ValidateEmail(string name, string email)
        {
            Need(name, 32, "주소록 이름");
            if (email == null || email.Length > 128 || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                throw new ArgumentException("받을 이메일 주소를 확인해 주세요. (예: name@example.com)");
        }

        static void Need(string value, int max, string label)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.IndexOfAny(Control) >= 0)
                throw new ArgumentException(label + "은(는) 비우지 말고 " + max + "자 이하로 입력해 주세요.");
        }

        /// <summary>
        /// The 10 models and the 8 compatibility models (admin login and a form check first); both
        /// count as supported.
        /// </summary>
        public static bool IsSupported(string model) { return Supported.Contains(ModelCode(model)) || IsCompatibility(model); }
        public static bool IsCompatibility(string model) { return Compatibility.Contains(ModelCode(model)); }

        /// <summary>"C3326" from "Canon iR-ADV C3326 /P" or "iR-ADV DX C3826"; "" when the text names no iR-ADV.</summary>
        public static string ModelCode(string model)
        {
            // A trailing "i" (C3330i) names the same machine; longer codes (C33260) do not match.
            Match m = Regex.Match(model ?? "", @"(?i)(?:iR-ADV|imageRUNNER\s+ADVANCE)(?:[\s-]+DX)?[\s-]+(C\d{4})I?(?![A-Z0-9])");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>
        /// One attribute of an opening tag, HTML-decoded; "" when absent or without a value. The
        /// attributes are read in order, so a name inside another attribute's value never matches.
        /// </summary>
        public static string Attribute(string tag, string name)
        {
            Match open = Regex.Match(tag, @"^\s*<[^\s/>]+");
            for (Match m = AttributePattern.Match(tag, open.Success ? open.Length : 0); m.Success; m = m.NextMatch())
                if (string.Equals(m.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                    return WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
            return "";
        }
        static readonly Regex AttributePattern = new Regex("([^\\s\"'<>/=]+)(?:\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s\"'=<>`]+)))?");

        /// <summary>
        /// The entry ids of a list page in page order, one per entry checkbox. Ids follow
        /// CanonListIndex's rule (1 to 1000, "007" is "7"); a bad or repeated id spoils the page.
        /// </summary>
        public static List<string> EntryIds(string html)
        {
            var ids = new List<string>();
            foreach (Match m in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                if (Attribute(m.Value, "name") != "AIDX" || !Attribute(m.Value, "type").Equals("checkbox", StringComparison.OrdinalIgnoreCase)) continue;
                int id;
                if (!int.TryParse(Attribute(m.Value, "value"), out id) || id < 1 || id > 1000 || ids.Contains(id.ToString())) throw new FormatException();
                ids.Add(id.ToString());
            }
            return ids;
        }

        static KeyValuePair<string, string> Pair(string key, string value) { return new KeyValuePair<string, string>(key, value); }

        static string Save(Client client, string type, string label, string name, List<KeyValuePair<string, string>> values, Action<string> log, bool checkOnly)
        {
            log("  캐논 " + client.ModelName + " 원터치 주소록 확인 중");
            List<string> before = SameType(client, client.Page(ListPath), name, type);
            // With several same-named entries of this kind there is no safe choice, so nothing is written.
            if (before.Count > 1) throw new InvalidOperationException("같은 이름의 " + label + " 수신인이 여러 개예요. 수정할 항목을 복합기에서 확인해 주세요. 저장하지 않았어요.");
            string id = before.Count == 1 ? before[0] : null;
            string form = Form(client.Page(EntryPath + (id != null ? "&AIDX=" + id : "&TYPE=" + type)), SavePath);
            if (form == null) throw new InvalidOperationException("캐논 주소록 입력 양식을 찾지 못했어요. 저장하지 않았어요.");
            var fields = Hidden(form);
            string formType;
            if (!fields.TryGetValue("TYPE", out formType) || formType != type) throw new InvalidOperationException("캐논 주소록 입력 양식이 " + label + " 형식이 아니에요. 저장하지 않았어요.");
            foreach (var pair in values)
            {
                string input = Input(form, pair.Key);
                int max;
                if (input == null || Regex.IsMatch(input, @"\sdisabled(?=[\s=/>])", RegexOptions.IgnoreCase) || !int.TryParse(Attribute(input, "maxlength"), out max)
                    || pair.Value.Length > max || (pair.Key != "pass" && pair.Value.Trim().Length == 0) || pair.Value.IndexOfAny(Control) >= 0)
                    throw new InvalidOperationException("캐논 주소록의 " + Labels[pair.Key] + " 항목에 이 값을 넣을 수 없어요. 길이와 입력값을 확인해 주세요. 저장하지 않았어요.");
                fields[pair.Key] = pair.Value;
            }
            // An existing entry keeps its password unless the change box is sent with the new one.
            bool password = values.Any(x => x.Key == "pass");
            if (id != null && password && Input(form, "passChange") == null) throw new InvalidOperationException("기존 수신인의 비밀번호 변경 항목을 찾지 못했어요. 저장하지 않았어요.");
            if (checkOnly) return "Canon " + client.ModelName;
            if (id != null && password) fields["passChange"] = "1";

            log("  원터치 " + (id != null ? id + "번 " + label + " 수신인 수정" : "새 " + label + " 수신인 등록") + " 중");
            int status;
            try { client.Send(SavePath, Encode(fields), out status); }
            catch (InvalidOperationException) { log("  저장 응답을 받지 못했어요. 다시 보내지 않고 저장된 값을 확인합니다."); }
            // The save counts only when the list shows the entry again and its form holds every value sent
            // (the password is never shown, so it cannot be compared).
            string saved = null;
            try
            {
                List<string> after = SameType(client, client.Page(ListPath), name, type);
                saved = id != null ? (after.Contains(id) ? id : null) : (after.Count == 1 ? after[0] : null);
                string check = saved == null ? null : Form(client.Page(EntryPath + "&AIDX=" + saved), SavePath);
                if (check == null || values.Any(x => x.Key != "pass" && Attribute(Input(check, x.Key) ?? "", "value") != x.Value)) saved = null;
            }
            catch (InvalidOperationException) { saved = null; }
            if (saved == null) throw new InvalidOperationException("캐논 주소록 저장 결과를 확인하지 못했어요. 완료로 처리하지 않았어요. 원터치 주소록의 [" + name + "] 항목을 복합기에서 확인해 주세요.");
            log("  원터치 " + saved + "번 [" + name + "] " + (id != null ? "수정" : "신규 등록") + " 완료 (저장값 다시 읽어 확인)");
            return "Canon " + client.ModelName;
        }

        /// <summary>Ids of the same-named entries of one kind; the kind is read from each entry's form.</summary>
        static List<string> SameType(Client client, string list, string name, string type)
        {
            int count;
            List<string> ids;
            // The whole book must be on the page (its size equals the entries shown), or a same-named
            // entry could be missed.
            if (!CanonListIndex.Count(list, out count) || !CanonListIndex.Candidates(list, name, out ids) || count != EntryIds(list).Count)
                throw new InvalidOperationException("캐논 원터치 주소록 목록을 모두 읽지 못했어요. 저장하지 않았어요.");
            var same = new List<string>();
            foreach (string id in ids)
            {
                string form = Form(client.Page(EntryPath + "&AIDX=" + id), SavePath);
                string kind;
                if (form == null || !Hidden(form).TryGetValue("TYPE", out kind)) throw new InvalidOperationException("캐논 주소록 " + id + "번 항목을 읽지 못했어요. 저장하지 않았어요.");
                if (kind == type) same.Add(id);
            }
            return same;
        }

        /// <summary>The POST form whose action is the given path, or null.</summary>
        static string Form(string html, string action)
        {
            foreach (Match m in Regex.Matches(html, @"<form\b[^>]*>.*?</form\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string opening = m.Value.Substring(0, m.Value.IndexOf('>') + 1);
                if (Attribute(opening, "action") == action && Attribute(opening, "method").Equals("post", StringComparison.OrdinalIgnoreCase)) return m.Value;
            }
            return null;
        }

        static string Input(string form, string name)
        {
            foreach (Match m in Regex.Matches(form, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
                if (Attribute(m.Value, "name") == name) return m.Value;
            return null;
        }

        static Dictionary<string, string> Hidden(string form)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(form, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
                if (Attribute(m.Value, "type").Equals("hidden", StringComparison.OrdinalIgnoreCase) && Attribute(m.Value, "name").Length > 0)
                    fields[Attribute(m.Value, "name")] = Attribute(m.Value, "value");
            return fields;
        }

        static string Encode(Dictionary<string, string> fields)
        {
            return string.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? "")).ToArray());
        }
    }
}
