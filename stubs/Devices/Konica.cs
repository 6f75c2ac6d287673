// Stand-in for Konica-made copiers' web interface as PrinterSetup's CopierAbbr client drives it (not a
// real device): the Sindoh D450 (address book with SMB/FTP/e-mail entries, shared boxes, the SMB
// connection test) and the old bizhub C280, whose firmware lists its book but takes none of these changes.
// Pages: /wcd/index.html (session cookie ID), /wcd/system.xml, /wcd/abbr.xml, /wcd/box.xml, POST /wcd/user.cgi.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace Devices
{
    class KonicaCopier : Device
    {
        readonly string _model;
        readonly bool _old;
        readonly HashSet<string> _sessions = new HashSet<string>();
        readonly SortedDictionary<int, Dictionary<string, string>> _book = new SortedDictionary<int, Dictionary<string, string>>();
        readonly SortedDictionary<int, Dictionary<string, string>> _boxes = new SortedDictionary<int, Dictionary<string, string>>();

        protected KonicaCopier(string ip, string model, string sysName, string serial, bool old) : base(ip)
        {
            _model = model; _old = old;
            Mib["1.3.6.1.2.1.1.1.0"] = model;
            Mib["1.3.6.1.2.1.1.5.0"] = sysName;
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = model;
            Mib["1.3.6.1.2.1.43.5.1.1.17.1"] = serial;
        }

        static string X(string s) { return SecurityElement.Escape(s ?? ""); }
        static HttpResponse Xml(string inner) { return HttpResponse.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?><MFP>" + inner + "</MFP>", "text/xml; charset=utf-8"); }

        protected override HttpResponse Handle(HttpRequest r)
        {
            lock (_book)
            {
                if (r.Path == "/") return HttpResponse.Redirect("/wcd/index.html");
                if (r.Path == "/wcd/index.html")
                {
                    string id = Guid.NewGuid().ToString("N");
                    _sessions.Add(id);
                    HttpResponse page = HttpResponse.Text("<html><head><title>" + X(_model) + "</title></head><body>Web Connection</body></html>");
                    page.Headers["Set-Cookie"] = "ID=" + id + "; path=/";
                    return page;
                }
                if (!r.Path.StartsWith("/wcd/")) return null;
                if (!_sessions.Contains(r.Cookie("ID") ?? "")) return HttpResponse.Redirect("/wcd/index.html");
                switch (r.Path)
                {
                    case "/wcd/system.xml":
                        return Xml("<System><ProductName>" + X(_model) + "</ProductName></System>");
                    case "/wcd/abbr.xml":
                        var rows = new StringBuilder();
                        foreach (var e in _book)
                        {
                            rows.Append("<Address><AbbrNo>").Append(e.Key).Append("</AbbrNo>");
                            // The password is kept but never listed.
                            foreach (string k in new[] { "Name", "Favorite", "SendMode", "Host", "Port", "Path", "User", "Email" })
                                rows.Append('<').Append(k).Append('>').Append(X(e.Value[k])).Append("</").Append(k).Append('>');
                            rows.Append("</Address>");
                        }
                        return Xml("<Abbr><AbbrList>" + rows + "</AbbrList></Abbr>");
                    case "/wcd/box.xml":
                        if (_old) return null;
                        return Xml("<BoxList>" + string.Concat(_boxes.Select(b => "<Box><BoxNo>" + b.Key + "</BoxNo><Name>" + X(b.Value["Name"]) + "</Name><Type>"
                            + X(b.Value["Type"]) + "</Type><Retention>" + X(b.Value["Retention"]) + "</Retention></Box>")) + "</BoxList>");
                    case "/wcd/user.cgi":
                        if (r.Method != "POST") return null;
                        // The old firmware knows none of these functions.
                        return Xml("<Result><ResultInfo>" + (_old ? "Nack" : Change(r.Form)) + "</ResultInfo></Result>");
                }
                return null;
            }
        }

        static string F(Dictionary<string, string> form, string key) { string v; return form.TryGetValue(key, out v) ? v : ""; }

        string Change(Dictionary<string, string> f)
        {
            int no;
            Dictionary<string, string> entry;
            switch (F(f, "func"))
            {
                case "AbbrAdd":
                    string mode = F(f, "SendMode"), name = F(f, "Name");
                    if (name.Length == 0 || name.Length > 24) return "Err_Param";
                    if (_book.Values.Any(e => e["Name"] == name)) return "Err_Duplicate";
                    bool ok = mode == "Email" ? F(f, "Email").Length > 0
                        : (mode == "Smb" || mode == "Ftp") && F(f, "Host").Length > 0 && F(f, "Path").Length > 0 && F(f, "User").Length > 0
                          && (mode == "Smb" || int.TryParse(F(f, "Port"), out no));
                    if (!ok) return "Err_Param";
                    no = 1;
                    while (_book.ContainsKey(no)) no++;
                    if (no > 2000) return "Err_Full";
                    _book[no] = new[] { "Name", "Favorite", "SendMode", "Host", "Port", "Path", "User", "Password", "Email" }.ToDictionary(k => k, k => F(f, k));
                    return "Ack";
                case "AbbrEdit":
                    if (!int.TryParse(F(f, "AbbrNo"), out no) || !_book.TryGetValue(no, out entry) || F(f, "Host").Length == 0) return "Err_Param";
                    entry["Host"] = F(f, "Host");
                    return "Ack";
                case "SmbTest":
                    if (!int.TryParse(F(f, "AbbrNo"), out no) || !_book.TryGetValue(no, out entry) || entry["SendMode"] != "Smb") return "Err_Param";
                    return Reachable(entry["Host"]) ? "Ack" : "Err_Connect";
                case "BoxAdd":
                    if (!int.TryParse(F(f, "BoxNo"), out no) || no < 1 || F(f, "Name").Length == 0 || F(f, "Name").Length > 20) return "Err_Param";
                    if (_boxes.ContainsKey(no)) return "Err_Duplicate";
                    _boxes[no] = new[] { "Name", "Type", "Password", "Retention" }.ToDictionary(k => k, k => F(f, k));
                    return "Ack";
            }
            return "Nack";
        }

        // The test the copier runs: can it reach the PC's SMB port at the entry's host.
        static bool Reachable(string host)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, 445, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }

    class D450 : KonicaCopier { public D450(string ip) : base(ip, "SINDOH D450", "SINDOH-D450", "A61F021000450", false) { } }
    class C280 : KonicaCopier { public C280(string ip) : base(ip, "KONICA MINOLTA bizhub C280", "bizhub-C280", "A0ED011000280", true) { } }
}
