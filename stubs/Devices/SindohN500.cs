// Stand-in for the Sindoh N500's web address book as PrinterSetup's CopierAbbr client drives it (not a
// real device): GET /abook.cgi?action=list (model and entries as JSON) and POST /abook.cgi action=add
// for SMB, FTP and e-mail entries. It has no remote connection test.
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Devices
{
    class N500 : Device
    {
        const string Model = "SINDOH N500";
        readonly List<Dictionary<string, object>> _book = new List<Dictionary<string, object>>();
        readonly Dictionary<int, string> _passwords = new Dictionary<int, string>();

        public N500(string ip) : base(ip)
        {
            Mib["1.3.6.1.2.1.1.1.0"] = Model;
            Mib["1.3.6.1.2.1.1.5.0"] = "SINDOH-N500";
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = Model;
            Mib["1.3.6.1.2.1.43.5.1.1.17.1"] = "N500K1000500";
        }

        static HttpResponse Json(object o) { return HttpResponse.Text(new JavaScriptSerializer().Serialize(o), "application/json; charset=utf-8"); }

        protected override HttpResponse Handle(HttpRequest r)
        {
            if (r.Path == "/") return HttpResponse.Text("<html><head><title>" + Model + "</title></head><body><a href=\"/abook.cgi?action=list\">Address Book</a></body></html>");
            if (r.Path != "/abook.cgi") return null;
            lock (_book)
            {
                if (r.Method == "GET" && (r.QueryFields.ContainsKey("action") ? r.QueryFields["action"] : "") == "list")
                    return Json(new Dictionary<string, object> { { "model", Model }, { "entries", _book } });
                var f = r.Form;
                string v;
                if (r.Method != "POST" || !f.TryGetValue("action", out v) || v != "add") return null;
                System.Func<string, string> get = k => f.TryGetValue(k, out v) ? v : "";
                string type = get("type"), name = get("name");
                int port = 0;
                bool ok = name.Length > 0 && name.Length <= 24 && (type == "email" ? get("email").Length > 0
                    : (type == "smb" || type == "ftp") && get("host").Length > 0 && get("path").Length > 0 && get("user").Length > 0
                      && (type == "smb" || int.TryParse(get("port"), out port)));
                if (!ok) return Json(new { result = "error", code = "invalid" });
                if (_book.Any(e => (string)e["name"] == name)) return Json(new { result = "error", code = "duplicate" });
                int id = 1;
                while (_book.Any(e => (int)e["id"] == id)) id++;
                _book.Add(new Dictionary<string, object> { { "id", id }, { "type", type }, { "name", name }, { "host", get("host") }, { "port", port },
                    { "path", get("path") }, { "user", get("user") }, { "email", get("email") }, { "favorite", get("favorite") == "1" } });
                _passwords[id] = get("password");
                return Json(new { result = "ok", id = id });
            }
        }
    }
}
