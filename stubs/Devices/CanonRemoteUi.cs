// Stands in for a Canon imageRUNNER ADVANCE (iR-ADV) copier: its SNMP model strings and the Remote UI
// as CanonAddressBook drives it (login page and admin login, the one-touch list page with its
// AdrsBookList / adrsList script tables, entry forms and their save), with the book kept in memory.
// A compatibility model opens its address book only after the admin login.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Devices
{
    class CanonRemoteUi : Device
    {
        public class Entry { public string Type; public readonly Dictionary<string, string> Values = new Dictionary<string, string>(); }

        public const string AdminUser = "Administrator", AdminPassword = "7654321";
        static readonly Dictionary<string, int> Max = new Dictionary<string, int>
        { { "nm", 32 }, { "ot", 32 }, { "host", 128 }, { "path", 255 }, { "port", 5 }, { "user", 64 }, { "pass", 64 }, { "mail", 128 } };
        static readonly Dictionary<string, string[]> Fields = new Dictionary<string, string[]>
        {
            { "smb", new[] { "nm", "ot", "host", "path", "user", "pass" } },
            { "ftp", new[] { "nm", "ot", "host", "port", "path", "user", "pass" } },
            { "email", new[] { "nm", "ot", "mail" } },
        };

        /// <summary>The one-touch list by entry number.</summary>
        public readonly SortedDictionary<int, Entry> Book = new SortedDictionary<int, Entry>();
        readonly string _model;
        readonly bool _bookNeedsLogin;
        readonly HashSet<string> _sessions = new HashSet<string>(), _tokens = new HashSet<string>();
        readonly object _lock = new object();

        public CanonRemoteUi(string ip, string model, bool bookNeedsLogin) : base(ip)
        {
            _model = model;
            _bookNeedsLogin = bookNeedsLogin;
            Mib["1.3.6.1.2.1.1.1.0"] = "Canon " + model + " /P";
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = "Canon " + model;
            Mib["1.3.6.1.2.1.1.5.0"] = model;
        }

        protected override HttpResponse Handle(HttpRequest request)
        {
            lock (_lock)
            {
                string route = request.Method + " " + request.Path;
                if (route == "GET /") return LoginPage("");
                if (route == "POST /login") return Login(request.Form);
                string session = request.Cookie("sessionid");
                if (_bookNeedsLogin && (session == null || !_sessions.Contains(session))) return HttpResponse.Redirect("/");
                var query = request.QueryFields;
                string aid;
                if (route == "POST /abook_save.cgi") return Save(request.Form);
                if (!query.TryGetValue("AID", out aid) || aid != "11") return null;
                if (route == "GET /abook_list.html") return List();
                if (route == "GET /abook_entry.html") return EntryForm(query);
                return null;
            }
        }

        HttpResponse LoginPage(string error)
        {
            return HttpResponse.Text("<html><head><title>Remote UI: Login: " + Enc(_model) + "</title></head><body>\n" +
                "<div>Canon <span id=\"deviceName\">" + Enc(_model) + "</span></div><p class=\"error\">" + Enc(error) + "</p>\n" +
                "<form name=\"LoginForm\" method=\"post\" action=\"/login\"><input type=\"hidden\" name=\"uri\" value=\"/\">\n" +
                "<input type=\"text\" name=\"user\" maxlength=\"32\"><input type=\"password\" name=\"password\" maxlength=\"32\"></form></body></html>");
        }

        HttpResponse Login(Dictionary<string, string> form)
        {
            string user, password;
            if (!form.TryGetValue("user", out user) || !form.TryGetValue("password", out password) || user != AdminUser || password != AdminPassword)
                return LoginPage("Incorrect user name or password.");
            string session = Guid.NewGuid().ToString("N");
            _sessions.Add(session);
            var r = HttpResponse.Redirect("/");
            r.Headers["Set-Cookie"] = "sessionid=" + session + "; path=/";
            return r;
        }

        HttpResponse List()
        {
            var js = new JavaScriptSerializer();
            var rows = Book.ToDictionary(e => e.Key.ToString(), e => (object)new Dictionary<string, object> { { "nm", e.Value.Values["nm"] }, { "ot", e.Value.Values["ot"] } });
            var books = new Dictionary<string, object> { { "11", new Dictionary<string, object> { { "AdrsNum", Book.Count }, { "nm", "One-Touch" } } } };
            var html = new StringBuilder("<html><head><title>Remote UI: Address Book: One-Touch</title><script>\n");
            html.Append("var AdrsBookList = ").Append(js.Serialize(books)).Append(";\nvar adrsList = ").Append(js.Serialize(rows)).Append(";\n</script></head><body><table>\n");
            foreach (var e in Book)
                html.Append("<tr><td><input type=\"checkbox\" name=\"AIDX\" value=\"").Append(e.Key).Append("\"></td><td>").Append(Enc(e.Value.Values["nm"])).Append("</td></tr>\n");
            return HttpResponse.Text(html.Append("</table></body></html>").ToString());
        }

        HttpResponse EntryForm(Dictionary<string, string> query)
        {
            string aidx, type;
            Entry entry = null;
            int id;
            if (query.TryGetValue("AIDX", out aidx) && !(int.TryParse(aidx, out id) && Book.TryGetValue(id, out entry))) return null;
            if (entry != null) type = entry.Type;
            else if (!query.TryGetValue("TYPE", out type) || !Fields.ContainsKey(type)) return null;
            string token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            var html = new StringBuilder("<html><head><title>Remote UI: Address Book: Edit</title></head><body>\n");
            html.Append("<form name=\"AdrsForm\" method=\"post\" action=\"/abook_save.cgi\">\n");
            foreach (var h in new[] { new[] { "AID", "11" }, new[] { "AIDX", entry != null ? aidx : "" }, new[] { "TYPE", type }, new[] { "Token", token } })
                html.Append("<input type=\"hidden\" name=\"").Append(h[0]).Append("\" value=\"").Append(Enc(h[1])).Append("\">\n");
            foreach (string f in Fields[type])
            {
                string value = entry == null || f == "pass" ? "" : entry.Values[f];
                html.Append("<input type=\"").Append(f == "pass" ? "password" : "text").Append("\" name=\"").Append(f)
                    .Append("\" maxlength=\"").Append(Max[f]).Append("\" value=\"").Append(Enc(value)).Append("\">\n");
            }
            if (entry != null && Fields[type].Contains("pass")) html.Append("<input type=\"checkbox\" name=\"passChange\" value=\"1\">\n");
            return HttpResponse.Text(html.Append("</form></body></html>").ToString());
        }

        HttpResponse Save(Dictionary<string, string> form)
        {
            string token, type, aidx, change;
            if (!form.TryGetValue("Token", out token) || !_tokens.Remove(token)) return HttpResponse.Text("Invalid token.", status: 400);
            if (!form.TryGetValue("TYPE", out type) || !Fields.ContainsKey(type)) return HttpResponse.Text("Invalid type.", status: 400);
            foreach (string f in Fields[type])
            {
                string v;
                if (!form.TryGetValue(f, out v) || v.Length > Max[f] || v.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || (f != "pass" && v.Trim().Length == 0))
                    return HttpResponse.Text("Invalid value: " + f, status: 400);
            }
            Entry entry;
            int id;
            if (!form.TryGetValue("AIDX", out aidx) || aidx.Length == 0)
            {
                id = Enumerable.Range(1, 1000).FirstOrDefault(n => !Book.ContainsKey(n));
                if (id == 0) return HttpResponse.Text("The address list is full.", status: 400);
                entry = new Entry { Type = type };
            }
            else if (!int.TryParse(aidx, out id) || !Book.TryGetValue(id, out entry) || entry.Type != type)
                return HttpResponse.Text("No such entry.", status: 400);
            foreach (string f in Fields[type])
                if (f != "pass" || !entry.Values.ContainsKey("pass") || (form.TryGetValue("passChange", out change) && change == "1"))
                    entry.Values[f] = form[f];
            Book[id] = entry;
            return HttpResponse.Redirect("/abook_list.html?AID=11");
        }

        static string Enc(string s) { return WebUtility.HtmlEncode(s); }
    }
}
