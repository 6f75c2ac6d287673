// Stand-in for a Canon GX7000 series inkjet (not a real device): its remote UI over https only, with
// its own self-signed certificate made at start (openssl), the administrator login (password sent as
// a SHA-256 hex digest), the e-mail address book CGIs (100 slots, paged with the registered entries
// first) that CanonGxAddressBook.cs drives, and the serial number over SNMP (prtGeneralSerialNumber)
// that CanonGxSmb reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Devices
{
    class CanonGx7000 : Device
    {
        /// <summary>Null: no administrator password set, the manager page opens without one.</summary>
        public string AdminPassword;
        /// <summary>E-mail book by slot number 1-100: name and address.</summary>
        public readonly Dictionary<int, KeyValuePair<string, string>> Book = new Dictionary<int, KeyValuePair<string, string>>();
        readonly HashSet<string> _sessions = new HashSet<string>();
        readonly X509Certificate2 _certificate;

        public CanonGx7000(string ip) : base(ip)
        {
            Mib["1.3.6.1.2.1.1.1.0"] = "Canon GX7000 series";
            Mib["1.3.6.1.2.1.1.5.0"] = "Canon" + ip.Replace(".", "");
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = "Canon GX7000 series";
            Mib["1.3.6.1.2.1.43.5.1.1.17.1"] = "KRGX" + (10000 + int.Parse(ip.Substring(ip.LastIndexOf('.') + 1)));
            _certificate = MakeCertificate(ip);
        }

        protected override bool Http { get { return false; } }
        protected override X509Certificate2 Certificate { get { return _certificate; } }

        // A new key and self-signed certificate per start, as a device makes on first boot.
        static X509Certificate2 MakeCertificate(string ip)
        {
            string dir = Path.Combine(Path.GetTempPath(), "gx7000-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 3650 -subj /CN=" + ip);
                OpenSsl(dir, "pkcs12 -export -legacy -inkey key.pem -in cert.pem -passout pass: -out cert.pfx");
                return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "");
            }
            finally { Directory.Delete(dir, true); }
        }

        static void OpenSsl(string dir, string args)
        {
            var info = new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + ": " + err);
            }
        }

        protected override HttpResponse Handle(HttpRequest request)
        {
            var f = request.Form;
            string sbid;
            f.TryGetValue("SBID", out sbid);
            lock (this)
            {
                switch (request.Path)
                {
                    case "/rui/login_manager.html":
                        return AdminPassword == null ? LoggedIn() : LoginPage("");
                    case "/rui/sendpw.cgi":
                        string hash;
                        return AdminPassword != null && f.TryGetValue("NAMAE", out hash) && hash == Sha256(AdminPassword)
                            ? LoggedIn() : LoginPage("<p>암호가 올바르지 않습니다.</p>");
                    case "/rui/index.html":
                        return _sessions.Contains(sbid ?? "") ? HttpResponse.Text("<html><body>GX7000 series 리모트 UI</body></html>") : LoginPage("");
                }
                if (!request.Path.StartsWith("/rui/") || !request.Path.EndsWith(".cgi")) return null;
                if (!_sessions.Contains(sbid ?? "")) return Xml("<SES_ERR_URL>/rui/login_manager.html</SES_ERR_URL>");
                int number;
                if (!int.TryParse(f.ContainsKey("ADD_NUMBER") ? f["ADD_NUMBER"] : "", out number) || number < 1 || number > 100) return Xml("<RESULT>RW_NG</RESULT>");
                switch (request.Path)
                {
                    case "/rui/get_mail_address_book.cgi":
                        // Listed by number, registered entries first and then the free slots; the total
                        // counts the registered ones.
                        var list = new StringBuilder("<RESULT>RW_OK</RESULT><ADD_TOTAL_NUM>" + Book.Count + "</ADD_TOTAL_NUM>");
                        int i = 0;
                        foreach (int n in Enumerable.Range(1, 100).OrderBy(s => !Book.ContainsKey(s)).Skip(number - 1).Take(10))
                        {
                            i++;
                            KeyValuePair<string, string> e;
                            bool used = Book.TryGetValue(n, out e);
                            list.Append("<ADDRESS_LIST_" + i + "><ADD_NUMBER>" + n + "</ADD_NUMBER><ADD_NAME>" + (used ? ToMpss(e.Key) : "") +
                                "</ADD_NAME><ADD_TYPE>" + (used ? "PERSONAL_DATA" : "NO_DATA") + "</ADD_TYPE></ADDRESS_LIST_" + i + ">");
                        }
                        return Xml(list.ToString());
                    case "/rui/get_mail_address_book_detail.cgi":
                        KeyValuePair<string, string> d;
                        if (!Book.TryGetValue(number, out d)) return Xml("<RESULT>RW_NO_DATA</RESULT>");
                        return Xml("<RESULT>RW_OK</RESULT><ADD_NUMBER>" + number + "</ADD_NUMBER><ADD_NAME>" + ToMpss(d.Key) +
                            "</ADD_NAME><MAIL_ADDRESS>" + WebUtility.HtmlEncode(d.Value) + "</MAIL_ADDRESS>");
                    case "/rui/set_mail_address_book.cgi":
                        string name = FromMpss(f.ContainsKey("ADD_NAME") ? f["ADD_NAME"] : ""), mail = f.ContainsKey("MAIL_ADDRESS") ? f["MAIL_ADDRESS"] : "";
                        if (name == null || name.Length == 0 || name.Length > 16 || mail.Length == 0 || mail.Length > 60 || mail.IndexOf('@') < 1)
                            return Xml("<RESULT>RW_INVALID</RESULT>");
                        Book[number] = new KeyValuePair<string, string>(name, mail);
                        return Xml("<RESULT>RW_OK</RESULT>");
                }
                return null;
            }
        }

        HttpResponse LoggedIn()
        {
            string sbid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            _sessions.Add(sbid);
            return HttpResponse.Text("<html><body><form action=\"index.html\" method=\"post\"><input type=\"hidden\" name=\"SBID\" value=\"" + sbid + "\"></form></body></html>");
        }

        static HttpResponse LoginPage(string note)
        {
            return HttpResponse.Text("<html><body>" + note + "<form action=\"sendpw.cgi\" method=\"post\">관리자 암호 <input type=\"password\" name=\"PASSWORD\">" +
                "<input type=\"hidden\" name=\"NAMAE\" value=\"\"><input type=\"hidden\" name=\"IDTYPE\" value=\"2\"></form></body></html>");
        }

        static HttpResponse Xml(string body) { return HttpResponse.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?><RESPONSE>" + body + "</RESPONSE>", "text/xml; charset=utf-8"); }

        static string Sha256(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        // Names travel as decimal character codes, each followed by a comma ("AB" = "65,66,").
        static string ToMpss(string s) { var b = new StringBuilder(); foreach (char c in s) b.Append((int)c).Append(','); return b.ToString(); }
        static string FromMpss(string s)
        {
            var b = new StringBuilder();
            foreach (string part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int code;
                if (!int.TryParse(part, out code) || code < 32 || code > 126) return null;
                b.Append((char)code);
            }
            return b.ToString();
        }
    }
}
