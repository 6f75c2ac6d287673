using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace PrinterSetup
{
    /// <summary>Sindoh / Konica address books and the record of this PC's registrations.</summary>
    static class CopierAbbr
    {
        // SmbScanPanel.RunTest compares SmbCheck's answer with this text.
        internal const string ActualScanRequired = "MELTATRA_ACTUAL_SCAN_REQUIRED";
        // SmbScanPanel looks for exactly this text to offer the manual path for old bizhub models.
        internal const string OldModelMessage = "이 복합기는 주소록 새 등록 요청을 받지 않았어요. 구형 장비(예: 코니카미놀타 bizhub C280)는 등록 방식이 달라 아직 자동 등록이 안 돼요.\r\n" +
            "아래 [진단 정보 보내기]를 눌러 주시면 지원을 준비할게요. 그동안은 복합기 화면에서 직접 등록해 주세요.";

        // ---------------------------------------------------------------- the registration record

        /// <summary>One file for the whole PC; tests point it elsewhere.</summary>
        internal static string RecordPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRASetup", "registrations.xml");
        static readonly object RecordLock = new object();

        /// <summary>One registration: Folder is the SMB share or the FTP root, Kind is smb, ftp or ftp-kyocera.</summary>
        internal class Record { public string Copier = "", Host = "", Folder = "", Name = "", Method = "", Kind = ""; }

        internal static List<Record> Records()
        {
            lock (RecordLock)
            {
                List<Record> list = new List<Record>();
                if (!File.Exists(RecordPath)) return list;
                try
                {
                    foreach (XElement e in XDocument.Load(RecordPath).Root.Elements("Entry"))
                        list.Add(new Record
                        {
                            Copier = (string)e.Attribute("copier") ?? "", Host = (string)e.Attribute("host") ?? "",
                            Folder = (string)e.Attribute("folder") ?? "", Name = (string)e.Attribute("name") ?? "",
                            Method = (string)e.Attribute("method") ?? "", Kind = (string)e.Attribute("kind") ?? ""
                        });
                }
                // The record only helps the screens; a damaged file reads as empty and the next
                // registration replaces it.
                catch (XmlException) { list.Clear(); }
                return list;
            }
        }

        static void Put(Record r)
        {
            lock (RecordLock)
            {
                List<Record> list = Records();
                // One entry per copier, kind and folder; the newest goes first, so RegisteredCopiers
                // starts with the copier used last.
                list.RemoveAll(x => x.Copier == r.Copier && x.Kind == r.Kind && SameFolder(x, r.Folder));
                list.Insert(0, r);
                Directory.CreateDirectory(Path.GetDirectoryName(RecordPath));
                // Written beside the record and swapped in, so a crash never leaves half a file.
                string temp = RecordPath + ".tmp";
                new XDocument(new XElement("Registrations", list.Select(x => new XElement("Entry",
                    new XAttribute("copier", x.Copier), new XAttribute("host", x.Host), new XAttribute("folder", x.Folder),
                    new XAttribute("name", x.Name), new XAttribute("method", x.Method), new XAttribute("kind", x.Kind))))).Save(temp);
                if (File.Exists(RecordPath)) File.Replace(temp, RecordPath, null);
                else File.Move(temp, RecordPath);
            }
        }

        // Share names are case-insensitive on Windows; FTP roots are compared exactly.
        static bool SameFolder(Record r, string folder)
        {
            return string.Equals(r.Folder, folder, r.Kind == "smb" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        static List<Record> Smb(string copier, string share)
        {
            return Records().FindAll(r => r.Kind == "smb" && SameFolder(r, share) && (copier.Length == 0 || r.Copier == copier));
        }

        public static void Remember(string copier, string host, string share, string name, string method)
        {
            Put(new Record { Copier = copier, Host = host, Folder = share, Name = name, Method = method, Kind = "smb" });
        }

        /// <summary>Never throws: the FTP entry is already on the copier, the record only helps the IP watch.</summary>
        public static void TryRememberFtp(string copier, string host, string root, string name, string kind)
        {
            try { Put(new Record { Copier = copier, Host = host, Folder = root, Name = name, Method = "auto", Kind = kind }); }
            catch (Exception) { }
        }

        /// <summary>Copiers this PC registered with this share, the one used last first.</summary>
        public static List<string> RegisteredCopiers(string share)
        {
            List<string> list = new List<string>();
            foreach (Record r in Smb("", share)) if (!list.Contains(r.Copier)) list.Add(r.Copier);
            return list;
        }

        /// <summary>The name used for this copier and share ("" copier = any copier), or "".</summary>
        public static string RegisteredName(string copier, string share)
        {
            List<Record> list = Smb(copier, share);
            return list.Count > 0 ? list[0].Name : "";
        }

        public static string RegisteredHost(string copier, string share)
        {
            List<Record> list = Smb(copier, share);
            return list.Count > 0 ? list[0].Host : "";
        }

        public static bool AlreadyRegistered(string copier, string host, string share)
        {
            return copier.Length > 0 && Smb(copier, share).Exists(r => r.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when this copier's entry was made by a method whose entry this class cannot read
        /// back (by hand, or through another vendor's book); only Sindoh/Konica "auto" entries can.
        /// </summary>
        public static bool NeedsActualScan(string copier, string share)
        {
            List<Record> list = Smb(copier, share);
            return list.Count > 0 && list[0].Method != "auto";
        }

        /// <summary>The address-book name offered when none is recorded: this PC's name, as the copier shows it.</summary>
        public static string DefaultName()
        {
            string name = Environment.MachineName;
            return name.Length > 24 ? name.Substring(0, 24) : name;
        }

        // ---------------------------------------------------------------- validators

        static void Need(bool ok, string message) { if (!ok) throw new ArgumentException(message); }
        static bool Plain(string s, int max) { return !string.IsNullOrWhiteSpace(s) && s.Length <= max && !Regex.IsMatch(s, "[\\x00-\\x1f]"); }

        static void ValidateName(string name) { Need(Plain(name, 24), "주소록 이름은 1~24자로 입력해 주세요."); }
        static void ValidateHost(string host) { Need(Regex.IsMatch(host ?? "", @"^[A-Za-z0-9_.-]{1,64}$"), "받을 PC의 IP 또는 PC 이름을 확인해 주세요."); }
        static void ValidateAccount(string user, string pass)
        {
            Need(Plain(user, 64) && (pass ?? "").Length <= 64 && !Regex.IsMatch(pass ?? "", "[\\x00-\\x1f]"), "계정은 1~64자, 비밀번호는 64자 이내로 입력해 주세요.");
        }

        static void ValidateSmb(string name, string host, string share, string user, string pass)
        {
            ValidateName(name);
            ValidateHost(host);
            Need(Plain(share, 128) && share.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0, "공유 이름을 확인해 주세요.");
            ValidateAccount(user, pass);
        }

        /// <summary>FTP entry rules of the N500 and the D series (same limits on both).</summary>
        public static void ValidateN500Ftp(string name, string host, int port, string root, string user, string pass)
        {
            ValidateName(name);
            ValidateHost(host);
            Need(port >= 1 && port <= 65535 && Plain(root, 128) && root.StartsWith("/") && !root.Contains("..") && root.IndexOf('\\') < 0,
                "FTP 포트와 서버 기준 경로를 확인해 주세요. 예: / 또는 /scan");
            ValidateAccount(user, pass);
        }

        public static void ValidateN500Email(string name, string email)
        {
            ValidateName(name);
            Need(!string.IsNullOrEmpty(email) && email.Length <= 320 && !Regex.IsMatch(email, "[^\\x21-\\x7e]"), "받을 이메일 주소를 320자 이내로 입력해 주세요.");
            // MailAddress also takes display names and lists; requiring the same text back keeps one bare address.
            try { Need(new System.Net.Mail.MailAddress(email).Address == email, "이메일 주소 한 개만 입력해 주세요."); }
            catch (FormatException) { throw new ArgumentException("이메일 주소 한 개만 입력해 주세요."); }
        }

        public static void ValidateDSeriesBox(string name, string pass)
        {
            Need(Plain(name, 20), "박스 이름은 1~20자로 입력해 주세요.");
            // Spaces count as part of the box password; the panel takes no quote character.
            Need(Regex.IsMatch(pass ?? "", "^[\\x20-\\x21\\x23-\\x7e]{0,64}$"), "박스 암호는 영문·숫자·기호 64자 이내로 입력해 주세요. (\" 는 쓸 수 없어요)");
        }

        // ---------------------------------------------------------------- the copier side

        public static bool IsSindohDModel(string model)
        {
            // "SINDOH D450", "신도리코 D470" or the bare code; longer codes (D4500) and other makers' names do not match.
            return Regex.IsMatch(model ?? "", @"(?:\bSINDOH\s+|신도리코\s*|^\s*)D\d{3}[A-Z]{0,2}\b", RegexOptions.IgnoreCase);
        }

        /// <summary>The local address this PC uses toward the copier (a UDP connect sends no packet).</summary>
        public static string PcIpFor(string copier)
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(IPAddress.Parse(copier), 9);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch (FormatException) { return ScanPanelBase.FirstIp(); }
            catch (SocketException) { return ScanPanelBase.FirstIp(); }
        }

        public static string RegisterSmb(string copier, string name, string host, string share, string user, string pass, Action<string> log, bool favorite)
        {
            ValidateSmb(name, host, share, user, pass);
            return Register(copier, new Abbr { Mode = "smb", Name = name, Host = host, Path = share, User = user, Favorite = favorite }, pass, log, null);
        }

        public static string RegisterN500Ftp(string copier, string name, string host, int port, string root, string user, string pass, bool favorite, Action<string> log)
        {
            ValidateN500Ftp(name, host, port, root, user, pass);
            return Register(copier, new Abbr { Mode = "ftp", Name = name, Host = host, Port = port, Path = root, User = user, Favorite = favorite }, pass, log, false);
        }

        public static string RegisterDSeriesFtp(string copier, string name, string host, int port, string root, string user, string pass, bool favorite, Action<string> log)
        {
            ValidateN500Ftp(name, host, port, root, user, pass);
            return Register(copier, new Abbr { Mode = "ftp", Name = name, Host = host, Port = port, Path = root, User = user, Favorite = favorite }, pass, log, true);
        }

        public static string RegisterN500Email(string copier, string name, string email, bool favorite, Action<string> log)
        {
            ValidateN500Email(name, email);
            return Register(copier, new Abbr { Mode = "email", Name = name, Email = email, Favorite = favorite }, "", log, false);
        }

        public static string RegisterDSeriesEmail(string copier, string name, string email, bool favorite, Action<string> log)
        {
            ValidateN500Email(name, email);
            return Register(copier, new Abbr { Mode = "email", Name = name, Email = email, Favorite = favorite }, "", log, true);
        }

        /// <summary>dSeries: null = any Sindoh/Konica book (SMB), true = D series only, false = N500 only.</summary>
        static string Register(string copier, Abbr entry, string pass, Action<string> log, bool? dSeries)
        {
            Book book = Book.Open(copier);
            if (book == null || (dSeries == true && !book.IsD) || (dSeries == false && book.Konica))
                throw new InvalidOperationException("이 복합기(" + copier + (book != null ? " " + book.Model : "") + ")는 이 방식의 주소록 자동 등록을 지원하지 않아요.");
            log(book.Model + " (" + copier + ") 주소록 접속. " + entry.Mode.ToUpperInvariant() + " 항목 [" + entry.Name + "] 을 등록합니다.");
            if (book.Read().Exists(a => a.Name == entry.Name))
                throw new InvalidOperationException("같은 주소록 이름 [" + entry.Name + "] 이 이미 있어요. 복합기 주소록의 기존 항목을 확인하거나 다른 이름을 입력해 주세요.");
            string refused = book.Add(entry, pass);
            if (refused != null)
            {
                log("  복합기 응답: " + refused);
                // Only the D series takes entries over the Konica-style web; an older bizhub refuses them.
                if (book.Konica && !book.IsD) throw new InvalidOperationException(OldModelMessage);
                throw new InvalidOperationException("복합기가 주소록 등록을 거부했어요. 주소록이 가득 찼거나 입력값을 받지 않았어요. (" + refused + ")");
            }
            Abbr saved = book.Read().Find(a => a.Name == entry.Name);
            if (saved == null || saved.Mode != entry.Mode || saved.Host != entry.Host || saved.Path != entry.Path || saved.User != entry.User
                || saved.Email != entry.Email || (entry.Mode == "ftp" && saved.Port != entry.Port))
                throw new InvalidOperationException("등록한 항목 [" + entry.Name + "] 을 주소록에서 다시 읽어 확인하지 못했어요. 복합기 주소록을 확인해 주세요.");
            log("  주소록 " + saved.No + "번 [" + entry.Name + "] 등록 확인" + (entry.Favorite ? " (즐겨찾기)" : ""));
            return book.Model;
        }

        /// <summary>
        /// Moves a D-series entry to the PC's new address, only while it still holds the old host and
        /// the same folder. The change is submitted once and then only read back, never resubmitted.
        /// </summary>
        public static string UpdateDSeriesHost(string copier, bool ftp, string name, string folder, string oldHost, string newHost, Action<string> log)
        {
            ValidateHost(newHost);
            Book book = Book.Open(copier);
            if (book == null || !book.IsD)
                throw new InvalidOperationException("이 복합기(" + copier + ")는 신도리코 D 시리즈가 아니라서 주소 자동 변경을 지원하지 않아요.");
            string mode = ftp ? "ftp" : "smb";
            Func<Abbr> read = delegate
            {
                Abbr found = book.Read().Find(a => a.Name == name && a.Mode == mode);
                if (found == null) throw new InvalidOperationException("복합기 주소록에서 [" + name + "] 을 찾지 못했어요. 다른 사람이 바꿨거나 지웠을 수 있어요.");
                return found;
            };
            Abbr before = read();
            if (before.Host.Equals(newHost, StringComparison.OrdinalIgnoreCase)) { log("  이미 새 주소로 등록돼 있어요: " + name + " → " + newHost); return book.Model; }
            if (!before.Host.Equals(oldHost, StringComparison.OrdinalIgnoreCase) || !string.Equals(before.Path, folder, ftp ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("복합기 주소록 [" + name + "] 의 PC 주소·폴더가 등록 기록과 달라 자동으로 바꾸지 않았어요. (현재 " + before.Host + " " + before.Path + ")");
            log("  신도리코 주소 " + before.No + " [" + name + "] PC 주소 " + oldHost + " → " + newHost + " 제출합니다.");
            // Submitted once; whatever the answer, the result is judged only by reading the book again.
            try { string refused = book.Edit(before.No, newHost); if (refused != null) log("  복합기 응답: " + refused); }
            catch (WebException) { log("  제출 응답을 확인하지 못해 주소록을 다시 읽습니다. 다시 제출하지 않습니다."); }
            try
            {
                Abbr after = read();
                if (!after.Host.Equals(newHost, StringComparison.OrdinalIgnoreCase) || after.Path != before.Path || after.No != before.No) throw new Exception();
            }
            catch (Exception) { throw new InvalidOperationException("바뀐 주소를 확인하지 못했어요. 다시 제출하지 않았어요. 복합기 주소록에서 [" + name + "] 을 확인해 주세요."); }
            log("  신도리코 주소 " + before.No + " [" + name + "] PC 주소 변경 확인: " + newHost);
            return book.Model;
        }

        /// <summary>Makes a shared box on a D-series copier under the first free number, 1-day retention; returns the number.</summary>
        public static string CreateDSeriesBox(string ip, string name, string pass, Action<string> log, out string model)
        {
            ValidateDSeriesBox(name, pass);
            Book book = Book.Open(ip);
            if (book == null || !book.IsD)
                throw new InvalidOperationException("이 복합기(" + ip + (book != null ? " " + book.Model : "") + ")는 박스 자동 만들기를 지원하지 않아요. 신도리코 D 시리즈만 돼요.");
            model = book.Model;
            List<int> used = book.Boxes().Keys.ToList();
            int number = 1;
            while (used.Contains(number)) number++;
            log(model + " (" + ip + ") 공유 박스 " + number + "번 [" + name + "] 만들기" + (pass.Length > 0 ? " (암호 있음)" : ""));
            string refused = book.AddBox(number, name, pass);
            if (refused != null) throw new InvalidOperationException("복합기가 박스 만들기를 거부했어요. (" + refused + ")");
            string saved;
            if (!book.Boxes().TryGetValue(number, out saved) || saved != name)
                throw new InvalidOperationException("만든 박스를 다시 읽어 확인하지 못했어요. 복합기의 박스 목록을 확인해 주세요.");
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The copier's own connection test on this PC's SMB entry (D series); null when it passes.
        /// Models with no such test answer the sentinel, and the caller reads the entry back instead.
        /// Never throws: the caller runs it on a worker thread.
        /// </summary>
        public static string SmbCheck(string copier, string pcIp, string user, string pass, Action<string> log, out string storedHost)
        {
            storedHost = "";
            try
            {
                Book book = Book.Open(copier);
                if (book == null) return "이 복합기는 원격 연결 확인을 지원하지 않아요. 실제 스캔으로 확인해 주세요.";
                if (!book.IsD) return ActualScanRequired;
                List<Abbr> mine = book.Read().FindAll(a => a.Mode == "smb" && a.User.Equals(user, StringComparison.OrdinalIgnoreCase));
                Abbr entry = mine.Find(a => a.Host == pcIp || a.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                if (entry == null) return "복합기 주소록에 이 PC(" + pcIp + ")를 가리키는 스캔 계정 " + user + " 의 SMB 항목이 없어요. [복합기 주소록에 등록]을 해 주세요.";
                storedHost = entry.Host;
                log("  복합기(" + copier + ") 주소록 " + entry.No + "번 [" + entry.Name + "] 연결 테스트 (\\\\" + entry.Host + "\\" + entry.Path + ")");
                string refused = book.Test(entry.No);
                if (refused == null) return null;
                return refused == "Err_Connect"
                    ? "복합기가 PC(" + entry.Host + ")의 공유 폴더에 연결하지 못했어요. PC 방화벽과 공유 설정을 확인해 주세요."
                    : "복합기 연결 테스트가 실패했어요. (" + refused + ")";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>The stored SMB entry read back and compared; null when it points at host\share with this account. Never throws.</summary>
        public static string CheckStoredSmb(string copier, string host, string share, string user, Action<string> log)
        {
            try
            {
                Book book = Book.Open(copier);
                if (book == null) return "이 복합기의 주소록은 원격으로 확인하지 못해요. 실제 스캔으로 확인해 주세요.";
                List<Abbr> smb = book.Read().FindAll(a => a.Mode == "smb" && a.Path.Equals(share, StringComparison.OrdinalIgnoreCase));
                Abbr entry = smb.Find(a => a.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return smb.Count > 0
                        ? "주소록 [" + smb[0].Name + "] 항목이 다른 PC(" + smb[0].Host + ")를 가리켜요. [복합기 주소록에 등록]을 다시 해 주세요."
                        : "주소록에서 \\\\" + host + "\\" + share + " 항목을 찾지 못했어요.";
                if (!entry.User.Equals(user, StringComparison.OrdinalIgnoreCase))
                    return "주소록 [" + entry.Name + "] 항목의 계정(" + entry.User + ")이 스캔 계정 " + user + " 과 달라요.";
                log("  복합기(" + copier + ") 주소록 [" + entry.Name + "] 확인: \\\\" + entry.Host + "\\" + entry.Path + ", 계정 " + entry.User);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ---------------------------------------------------------------- the device protocol

        /// <summary>One address-book entry as both web interfaces list it.</summary>
        internal class Abbr { public string No = "", Name = "", Mode = "", Host = "", Path = "", User = "", Email = ""; public int Port; public bool Favorite; }

        /// <summary>
        /// The copier's web address book. Two kinds are known:
        /// Konica-style web (Sindoh D series, bizhub): GET /wcd/index.html opens a session (cookie ID),
        /// /wcd/system.xml names the model (ProductName), /wcd/abbr.xml lists the book (Address rows),
        /// /wcd/box.xml the boxes, and POST /wcd/user.cgi with func= AbbrAdd, AbbrEdit, BoxAdd or SmbTest
        /// changes them, answering &lt;ResultInfo&gt;Ack&lt;/ResultInfo&gt; or an error code.
        /// Sindoh N500: GET /abook.cgi?action=list answers JSON {model, entries[]}, POST /abook.cgi
        /// action=add answers {result:"ok"} or {result:"error", code}.
        /// </summary>
        sealed class Book
        {
            readonly string _base;
            // Keeps the session cookie (ID) that the Konica-style web hands out on index.html.
            readonly CookieContainer _cookies = new CookieContainer();
            public bool Konica;
            public string Model = "";
            public bool IsD { get { return Konica && IsSindohDModel(Model); } }

            Book(string ip) { _base = "http://" + ip; }

            /// <summary>Null when the copier shows neither web interface.</summary>
            public static Book Open(string ip)
            {
                Book b = new Book(ip);
                try
                {
                    if (b.Send("/wcd/index.html", null) != null)
                    {
                        b.Konica = true;
                        b.Model = (string)XDocument.Parse(b.Send("/wcd/system.xml", null) ?? "<MFP/>").Descendants("ProductName").FirstOrDefault() ?? "";
                        return b;
                    }
                    string list = b.Send("/abook.cgi?action=list", null);
                    if (list == null) return null;
                    b.Model = Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(list)["model"]);
                    return b;
                }
                catch (WebException ex)
                {
                    throw new InvalidOperationException("복합기(" + ip + ") 웹 화면에 접속하지 못했어요. IP와 전원을 확인해 주세요. (" + ex.Message + ")");
                }
            }

            public List<Abbr> Read()
            {
                List<Abbr> list = new List<Abbr>();
                if (Konica)
                {
                    foreach (XElement e in XDocument.Parse(Send("/wcd/abbr.xml", null) ?? "<MFP/>").Descendants("Address"))
                    {
                        int port;
                        int.TryParse((string)e.Element("Port"), out port);
                        list.Add(new Abbr
                        {
                            No = (string)e.Element("AbbrNo") ?? "", Name = (string)e.Element("Name") ?? "",
                            Mode = ((string)e.Element("SendMode") ?? "").ToLowerInvariant(), Host = (string)e.Element("Host") ?? "",
                            Port = port, Path = (string)e.Element("Path") ?? "", User = (string)e.Element("User") ?? "",
                            Email = (string)e.Element("Email") ?? "", Favorite = (string)e.Element("Favorite") == "On"
                        });
                    }
                    return list;
                }
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Send("/abook.cgi?action=list", null) ?? "{}");
                object rows;
                if (json.TryGetValue("entries", out rows))
                    foreach (Dictionary<string, object> r in (System.Collections.ArrayList)rows)
                        list.Add(new Abbr
                        {
                            No = Field(r, "id"), Name = Field(r, "name"), Mode = Field(r, "type"), Host = Field(r, "host"),
                            Port = Field(r, "port").Length > 0 ? int.Parse(Field(r, "port"), CultureInfo.InvariantCulture) : 0,
                            Path = Field(r, "path"), User = Field(r, "user"), Email = Field(r, "email"), Favorite = Field(r, "favorite") == "True"
                        });
                return list;
            }

            static string Field(Dictionary<string, object> r, string key)
            {
                object v;
                return r.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
            }

            /// <summary>Null when the copier took the entry, else its refusal code.</summary>
            public string Add(Abbr a, string pass)
            {
                string port = a.Mode == "ftp" ? a.Port.ToString(CultureInfo.InvariantCulture) : "";
                if (Konica)
                    return Change("AbbrAdd", "Name", a.Name, "Favorite", a.Favorite ? "On" : "Off", "SendMode", a.Mode == "email" ? "Email" : a.Mode == "ftp" ? "Ftp" : "Smb",
                        "Host", a.Host, "Port", port, "Path", a.Path, "User", a.User, "Password", pass, "Email", a.Email);
                var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Send("/abook.cgi", Form("action", "add", "type", a.Mode,
                    "name", a.Name, "favorite", a.Favorite ? "1" : "0", "host", a.Host, "port", port, "path", a.Path, "user", a.User, "password", pass, "email", a.Email)) ?? "{}");
                return Field(answer, "result") == "ok" ? null : "N500 " + Field(answer, "code");
            }

            public string Edit(string no, string host) { return Change("AbbrEdit", "AbbrNo", no, "Host", host); }
            public string Test(string no) { return Change("SmbTest", "AbbrNo", no); }
            public string AddBox(int no, string name, string pass)
            {
                return Change("BoxAdd", "BoxNo", no.ToString(CultureInfo.InvariantCulture), "Name", name, "Type", "Public", "Password", pass, "Retention", "1");
            }

            /// <summary>Box names by number.</summary>
            public Dictionary<int, string> Boxes()
            {
                Dictionary<int, string> boxes = new Dictionary<int, string>();
                foreach (XElement e in XDocument.Parse(Send("/wcd/box.xml", null) ?? "<MFP/>").Descendants("Box"))
                    boxes[int.Parse((string)e.Element("BoxNo"), CultureInfo.InvariantCulture)] = (string)e.Element("Name") ?? "";
                return boxes;
            }

            string Change(string func, params string[] fields)
            {
                string answer = Send("/wcd/user.cgi", Form(new[] { "func", func }.Concat(fields).ToArray()));
                string result = answer == null ? "" : (string)XDocument.Parse(answer).Descendants("ResultInfo").FirstOrDefault() ?? "";
                return result == "Ack" ? null : result.Length > 0 ? result : "응답 없음";
            }

            static string Form(params string[] pairs)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < pairs.Length; i += 2)
                    sb.Append(i > 0 ? "&" : "").Append(Uri.EscapeDataString(pairs[i])).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? ""));
                return sb.ToString();
            }

            /// <summary>GET (form null) or POST; null for 404, the page that is not there on this kind of copier.</summary>
            string Send(string path, string form)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_base + path);
                req.Proxy = null;
                req.Timeout = req.ReadWriteTimeout = 15000;
                req.AllowAutoRedirect = false;
                // A fresh connection per request: a pooled one may lead to a web server that has restarted since.
                req.KeepAlive = false;
                req.CookieContainer = _cookies;
                if (form != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(form);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                }
                catch (WebException ex)
                {
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound) { resp.Close(); return null; }
                    throw;
                }
            }
        }
    }
}
