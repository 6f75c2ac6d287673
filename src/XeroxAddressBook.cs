/*
 * Registers SMB or FTP scan destinations in an Apeos printer's anonymous contact list by posting
 * SOAP requests over plain HTTP. RegisterSmb and RegisterFtp validate the input first and then
 * call Register. Register asks Find whether the name is already taken, sends AddContact, and calls
 * Find again to compare what was stored against what was sent. Find runs SearchContactByJSON,
 * pulls the JSON out of the XML reply and walks the loosely typed result with Get, Items and Str.
 * Every request goes through Soap and SoapOnce and carries the same process-wide Exclusive header
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    // Saves only the approved values in the printer's public Address Book and reads the entry
    // back after each save to check it.
    internal static class XeroxAddressBook
    {
        /// <summary>
        /// One server destination as Find reads it back; Port and the other fields are kept as
        /// strings so Register can compare them textually with the request.
        /// </summary>
        internal class XeroxContact
        {
            public string Name = "", Type = "", Address = "", Port = "";
            public string UserName = "", Volume = "", Path = "";
            public bool Favorite, PasswordSaved;
        }
        const string ContactNs = "http://www.fujixerox.co.jp/2014/08/ssm/management/contact";
        const string JsonNs = "http://www.fujixerox.co.jp/2014/08/ssm/management/contact/json";
        const string CommonNs = "http://www.fujixerox.co.jp/2012/07/ssm/management/common";
        /// <summary>
        /// Created once per process and sent as X-Wui-Exclusive on every request; the range always
        /// yields eight digits.
        /// </summary>
        static readonly string Exclusive = new Random().Next(10000000, 99999999).ToString();

        public static bool IsSupported(string model)
        {
            // Whole-word, case-insensitive match, so "ApeosPort C3060" passes but "ApeosPortX"
            // fails, and a null model gives false.
            return Regex.IsMatch(model ?? "", @"\bApeos(?:Port)?\b", RegexOptions.IgnoreCase);
        }
        public static void Validate(string name, string host, string folder, string user, string pass, bool ftp)
        {
            // The name must be non-blank, at most 32 characters, and free of control characters.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 32 || Regex.IsMatch(name, @"[\x00-\x1f]"))
                throw new ArgumentException("주소록 이름은 1~32자로 입력하세요.");
            // The host may contain only letters, digits, underscore, dot and hyphen, up to 64
            // characters, so a backslash, a scheme or a null host is rejected.
            if (!Regex.IsMatch(host ?? "", @"^[A-Za-z0-9_.-]{1,64}$"))
                throw new ArgumentException("받을 PC의 IP 또는 PC 이름을 확인해 주세요.");
            // The folder is required only for SMB, so an FTP path may be empty.
            if (!ftp && string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("공유 폴더 이름을 입력하세요.");
            // The user is required and limited to 97 characters, while the password may be empty
            // or null. Control characters are checked on the concatenation of both.
            if ((folder ?? "").Length > 128 || string.IsNullOrWhiteSpace(user) || user.Length > 97 ||
                (pass ?? "").Length > 32 || Regex.IsMatch(user + pass, @"[\x00-\x1f]"))
                throw new ArgumentException("계정은 1~97자, 비밀번호는 32자 이내로 입력하세요.");
        }
        public static string RegisterSmb(string ip, string name, string host, string share, string user, string pass,
                bool favorite, Action<string> log)
        {
            // Validation runs before any network traffic, so bad input never reaches the printer.
            Validate(name, host, share, user, pass, false);
            return Register(ip, "SMB", name, host, 0, user, pass, share, "", favorite, log);
        }
        public static string RegisterFtp(string ip, string name, string host, int port, string path,
                string user, string pass, bool favorite, Action<string> log)
        {
            Validate(name, host, path, user, pass, true);
            if (port < 1 || port > 65535) throw new ArgumentException("FTP 포트를 확인해 주세요.");
            // Port 21 is sent as 0, and Find maps an empty stored port to "0", so the read-back
            // still matches.
            return Register(ip, "FTP", name, host, port == 21 ? 0 : port, user, pass, "", path ?? "", favorite, log);
        }
        static string Register(string ip, string type, string name, string host, int port, string user, string pass,
                string volume, string path, bool favorite, Action<string> log)
        {
            // Updated before each step so a communication error can report which step failed.
            string stage = "복합기 확인";
            try {
                // Any existing contact with exactly this name blocks registration rather than
                // adding a second contact.
                if (Find(ip, name).Count > 0) throw new InvalidOperationException(
                    "같은 이름 [" + name + "] 의 연락처가 이미 있어요. 다른 이름으로 등록하거나 복합기에서 확인해 주세요.");
                log("  복합기 확인: 후지필름(제록스) " + ip + " 공용 주소록");
                stage = "연락처 저장";
                string fav = favorite ? "true" : "false";
                // Every user-supplied value passes through X for escaping. Favorite is set on both
                // the contact and its destination. For SMB the share goes in Volume, and for FTP
                // the directory goes in Path.
                string body = "<ct:AddContact xmlns:ct=\"" + ContactNs + "\"><ct:DataSource>Local</ct:DataSource>" +
                    "<ct:Contacts><ct:Contact><ct:Type>Destination</ct:Type><ct:Favorite>" + fav + "</ct:Favorite>" +
                    "<ct:DisplayName xml:space=\"preserve\">" + X(name) + "</ct:DisplayName>" +
                    "<ct:SurName xml:space=\"preserve\"></ct:SurName><ct:GivenName xml:space=\"preserve\"></ct:GivenName>" +
                    "<ct:CompanyName xml:space=\"preserve\"></ct:CompanyName><ct:Key xml:space=\"preserve\"></ct:Key>" +
                    "<ct:Destination><ct:Type>Server</ct:Type><ct:Favorite>" + fav + "</ct:Favorite><ct:Server>" +
                    "<ct:Type>" + type + "</ct:Type><ct:Address xml:space=\"preserve\">" + X(host) + "</ct:Address>" +
                    "<ct:Port>" + port + "</ct:Port><ct:UserName xml:space=\"preserve\">" + X(user) + "</ct:UserName>" +
                    "<ct:Password xml:space=\"preserve\">" + X(pass) + "</ct:Password>" +
                    "<ct:Volume xml:space=\"preserve\">" + X(volume) + "</ct:Volume>" +
                    "<ct:Path xml:space=\"preserve\">" + X(path) + "</ct:Path></ct:Server></ct:Destination></ct:Contact></ct:Contacts>" +
                    "<ct:Responds><cmn:Respond xmlns:cmn=\"" + CommonNs + "\">#DESCENDANT</cmn:Respond></ct:Responds></ct:AddContact>";
                // Soap never retries this action, so a failed save reaches the catch below
                // unchanged.
                string response = Soap(ip, "/ssm/Management/Anonymous/Contact", ContactNs + "#AddContact", body);
                log("  저장 응답: " + Short(response));
                // A Fault or ContactFault element, with or without a prefix, counts as a rejection
                // even when the HTTP status was a success.
                if (Regex.IsMatch(response, @"<(?:\w+:)?(?:Fault|ContactFault)[ >]"))
                    throw new Exception("복합기가 연락처 저장을 거부했어요. " + Short(response));
                stage = "저장 값 확인";
                List<XeroxContact> saved = Find(ip, name);
                // The read-back must find exactly one matching destination; zero or several both
                // fail the check.
                XeroxContact v = saved.Count == 1 ? saved[0] : null;
                // The address is compared case-insensitively and every other field exactly. The
                // stored password is not compared, only checked for presence when a non-empty one
                // was sent.
                if (v == null || v.Type != type || !v.Address.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                        v.UserName != user || v.Volume != volume || v.Path != path || v.Favorite != favorite ||
                        v.Port != port.ToString() || ((pass ?? "").Length > 0 && !v.PasswordSaved))
                    throw new Exception("복합기에 저장된 값이 요청과 달라요. 복합기 주소록 [" + name + "] 을 확인해 주세요.");
                // In the FTP form the port is shown only when it is not 0, which includes the case
                // where 21 was requested.
                log("  후지필름(제록스) 주소록 " + type + " 등록 완료: " + name + " → " +
                    (type == "SMB" ? "\\\\" + host + "\\" + volume : "ftp://" + host + (port > 0 ? ":" + port : "") + path));
                return "후지필름(제록스) " + type;
            } catch (WebException e) {
                log("  [제록스 주소록 등록 오류] 단계=" + stage + " : " + e.Message);
                throw new Exception("복합기와 통신 중 오류가 났어요. (단계: " + stage + ", " + e.Message +
                    ")\r\n복합기 IP와 전원, 웹 화면 접속을 확인해 주세요.");
            }
        }
        /// <summary>
        /// The device filters on DisplayName case-insensitively, skips entries without an
        /// Identifier, and returns at most 25 contacts. Its reply carries HTML-encoded JSON inside
        /// a JSONData element.
        /// </summary>
        internal static List<XeroxContact> Find(string ip, string name)
        {
            string body = "<ctj:SearchContactByJSON xmlns:ctj=\"" + JsonNs + "\"><ct:DataSource xmlns:ct=\"" + ContactNs + "\">Local</ct:DataSource>" +
                "<ct:Filters xmlns:ct=\"" + ContactNs + "\" case=\"insensitive\" op=\"or\"><ct:Filters op=\"and\">" +
                "<cmn:Filter xmlns:cmn=\"" + CommonNs + "\" xml:space=\"preserve\" key=\"Identifier\" op=\"isNotNull\"/>" +
                "<cmn:Filter xmlns:cmn=\"" + CommonNs + "\" xml:space=\"preserve\" key=\"DisplayName\" op=\"equal\">" + X(name) + "</cmn:Filter>" +
                "</ct:Filters></ct:Filters><ct:Sort xmlns:ct=\"" + ContactNs + "\" case=\"insensitive\">" +
                "<cmn:Key xmlns:cmn=\"" + CommonNs + "\" order=\"ascending\">DisplayName</cmn:Key></ct:Sort>" +
                "<ct:SortType xmlns:ct=\"" + ContactNs + "\">Normal</ct:SortType><ct:Scope xmlns:ct=\"" + ContactNs + "\">" +
                "<cmn:Offset xmlns:cmn=\"" + CommonNs + "\">0</cmn:Offset><cmn:Limit xmlns:cmn=\"" + CommonNs + "\">25</cmn:Limit></ct:Scope>" +
                "<ct:ResultUnit xmlns:ct=\"" + ContactNs + "\">Contact</ct:ResultUnit><ct:Responds xmlns:ct=\"" + ContactNs + "\">" +
                "<cmn:Respond xmlns:cmn=\"" + CommonNs + "\">#DESCENDANT</cmn:Respond></ct:Responds></ctj:SearchContactByJSON>";
            string response = Soap(ip, "/ssm/Management/Anonymous/Contact/JSON", JsonNs + "#SearchContactByJSON", body);
            // Singleline lets the JSON span lines, and the lazy match stops at the first closing
            // tag.
            Match m = Regex.Match(response, @"<JSONData[^>]*>(.*?)</JSONData>", RegexOptions.Singleline);
            if (!m.Success) throw new Exception("복합기 주소록을 읽지 못했어요. " + Short(response));
            // The length limit is raised to 16 MiB (16 × 1024 × 1024) so large address books still
            // deserialize.
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            object d = s.DeserializeObject(WebUtility.HtmlDecode(m.Groups[1].Value));
            List<XeroxContact> list = new List<XeroxContact>();
            // Contacts.Contact may be a single object or a list, and Items turns either into a
            // sequence.
            foreach (object contact in Items(Get(Get(d, "Contacts"), "Contact"))) {
                // A case-sensitive recheck after the device's case-insensitive filter, so "Scan"
                // and "scan" are treated as different contacts.
                if (Str(Get(contact, "DisplayName")) != name) continue;
                foreach (object de in Items(Get(contact, "Destination"))) {
                    object sv = Get(de, "Server");
                    // Destinations that are not servers are skipped.
                    if (sv == null) continue;
                    list.Add(new XeroxContact {
                        Name = name, Type = Str(Get(sv, "Type")), Address = Str(Get(sv, "Address")),
                        Port = Str(Get(sv, "Port")).Length == 0 ? "0" : Str(Get(sv, "Port")),
                        UserName = Str(Get(sv, "UserName")), Volume = Str(Get(sv, "Volume")), Path = Str(Get(sv, "Path")),
                        Favorite = Str(Get(contact, "Favorite")).Equals("true", StringComparison.OrdinalIgnoreCase),
                        PasswordSaved = Get(sv, "EncryptedPassword") != null || Str(Get(sv, "Password")).Length > 0
                    });
                }
            }
            return list;
        }
        static object Get(object o, string key)
        {
            // Returns null for a non-dictionary or a missing key, so chained Get calls end in null
            // instead of throwing.
            Dictionary<string, object> d = o as Dictionary<string, object>;
            return d != null && d.TryGetValue(key, out object v) ? v : null;
        }
        static IEnumerable<object> Items(object o)
        {
            // Arrays pass through, an ArrayList is copied, a single value becomes a one-item
            // array, and null becomes empty.
            if (o is object[]) return (object[])o;
            if (o is ArrayList) return ((ArrayList)o).ToArray();
            return o == null ? new object[0] : new[] { o };
        }
        /// <summary>
        /// A "#text" entry wins when present. A scalar is converted to text, and null or a
        /// dictionary without "#text" gives "". For example, {"#text":"SMB"} gives "SMB" and 445
        /// gives "445".
        /// </summary>
        static string Str(object o) { object v = Get(o, "#text"); return v != null ? Convert.ToString(v) : (o == null || o is Dictionary<string, object> ? "" : Convert.ToString(o)); }
        static string Soap(string ip, string path, string action, string body)
        {
            try { return SoapOnce(ip, path, action, body); }
            catch (WebException e) {
                // hr is null when no HTTP response arrived, for example on a timeout or refused
                // connection, and such errors are rethrown.
                HttpWebResponse hr = e.Response as HttpWebResponse;
                // AddContact is never retried, because a second attempt after a server error could
                // store the contact twice. Other calls get one retry after 1.5 seconds, and only
                // for HTTP 500. The error response is released either way.
                using (e.Response) if (hr == null || hr.StatusCode != HttpStatusCode.InternalServerError || action.EndsWith("#AddContact")) throw;
                // The single retry happens after a pause; if it also fails, its WebException
                // propagates to the caller.
                Thread.Sleep(1500);
                return SoapOnce(ip, path, action, body);
            }
        }
        static string SoapOnce(string ip, string path, string action, string body)
        {
            // A SOAP 1.1 envelope whose header names the same action that is sent in the
            // soapAction header.
            string env = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<soap:Header><msg:MessageInformation xmlns:msg=\"http://www.fujixerox.co.jp/2014/08/ssm/management/message\">" +
                "<msg:MessageExchangeType>RequestResponse</msg:MessageExchangeType><msg:MessageType>Request</msg:MessageType>" +
                "<msg:Action>" + action + "</msg:Action><msg:From><msg:Address>http://www.fujixerox.co.jp/2014/08/ssm/management/soap/epr/client</msg:Address>" +
                "<msg:ReferenceParameters/></msg:From></msg:MessageInformation></soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + ip + path);
            // With no proxy the printer is reached directly, and both the connect/response and
            // read/write waits are capped at 15 seconds.
            req.Method = "POST"; req.Proxy = null; req.Timeout = 15000; req.ReadWriteTimeout = 15000;
            req.ContentType = "text/xml; charset=utf-8"; req.Accept = "text/plain, */*; q=0.01";
            req.Headers["soapAction"] = "\"" + action + "\""; req.Headers["X-Requested-With"] = "XMLHttpRequest";
            req.Headers["X-Wui-Exclusive"] = Exclusive;
            // ContentLength is the UTF-8 byte count, not the character count, so a Korean syllable
            // adds three bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(env); req.ContentLength = bytes.Length;
            using (Stream st = req.GetRequestStream()) st.Write(bytes, 0, bytes.Length);
            // A non-success status makes GetResponse throw a WebException, which Soap examines.
            using (HttpWebResponse hr = (HttpWebResponse)req.GetResponse())
            using (StreamReader rd = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
        }
        /// <summary>
        /// Escapes &lt;, &gt;, &amp;, " and ' for element text, and treats null as empty.
        /// </summary>
        static string X(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }
        /// <summary>
        /// Collapses whitespace runs to single spaces and cuts the text to 300 characters plus
        /// "..." for log and error messages.
        /// </summary>
        static string Short(string s) { s = Regex.Replace(s ?? "", @"\s+", " "); return s.Length > 300 ? s.Substring(0, 300) + "..." : s; }
    }
}
