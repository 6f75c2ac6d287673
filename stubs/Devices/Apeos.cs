// Stand-in for a FUJIFILM Apeos copier (not a real device): its SNMP identity and the two SOAP calls
// of its web interface that XeroxAddressBook makes, AddContact and SearchContactByJSON, over an
// in-memory public address book.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Devices
{
    class Apeos : Device
    {
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string ContactNs = "http://www.fujixerox.co.jp/2014/08/ssm/management/contact";
        static readonly XNamespace Ct = ContactNs, Cmn = "http://www.fujixerox.co.jp/2012/07/ssm/management/common";
        /// <summary>Entries the public address book holds; a save beyond it is refused with a fault.</summary>
        public const int Capacity = 2000;

        public class Entry
        {
            public int Id;
            public string Name = "", Type = "", Address = "", Port = "", User = "", Password = "", Volume = "", Path = "";
            public bool Favorite;
        }
        public readonly List<Entry> Book = new List<Entry>();
        int _lastId;

        public Apeos(string ip) : base(ip)
        {
            Mib["1.3.6.1.2.1.1.1.0"] = "FUJIFILM Apeos C3070";
            Mib["1.3.6.1.2.1.1.5.0"] = "Apeos-C3070";
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = "FUJIFILM Apeos C3070";
        }

        protected override HttpResponse Handle(HttpRequest r)
        {
            string action = r.Header("soapAction").Trim('"');
            XElement call;
            if (r.Method == "GET" && r.Path == "/") return HttpResponse.Text("<html><head><title>" + Mib["1.3.6.1.2.1.1.5.0"] + "</title></head><body>Internet Services</body></html>");
            if (r.Method != "POST") return null;
            try { call = XDocument.Parse(r.BodyText, LoadOptions.PreserveWhitespace).Root.Element(XName.Get("Body", Soap)).Elements().First(); }
            catch (Exception) { return Fault("Client", "Malformed SOAP request"); }
            if (r.Path == "/ssm/Management/Anonymous/Contact" && action == ContactNs + "#AddContact")
                return Add(call.Element(Ct + "Contacts").Element(Ct + "Contact"));
            if (r.Path == "/ssm/Management/Anonymous/Contact/JSON" && action == ContactNs + "/json#SearchContactByJSON")
                return Search(call);
            return null;
        }

        HttpResponse Add(XElement c)
        {
            XElement s = c.Element(Ct + "Destination").Element(Ct + "Server");
            Func<XElement, string, string> v = (x, n) => (string)x.Element(Ct + n) ?? "";
            var e = new Entry
            {
                Name = v(c, "DisplayName"), Favorite = v(c, "Favorite") == "true", Type = v(s, "Type"), Address = v(s, "Address"),
                Port = v(s, "Port"), User = v(s, "UserName"), Password = v(s, "Password"), Volume = v(s, "Volume"), Path = v(s, "Path")
            };
            lock (Book)
            {
                if (Book.Count >= Capacity) return Fault("Server", "The address book is full");
                e.Id = ++_lastId;
                Book.Add(e);
            }
            return Envelope("<ct:AddContactResponse xmlns:ct=\"" + ContactNs + "\"><ct:Contacts><ct:Contact><ct:Identifier>" + e.Id +
                "</ct:Identifier></ct:Contact></ct:Contacts></ct:AddContactResponse>");
        }

        HttpResponse Search(XElement q)
        {
            XElement filters = q.Element(Ct + "Filters");
            var cmp = (string)filters.Attribute("case") == "insensitive" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int offset = (int)q.Descendants(Cmn + "Offset").Single(), limit = (int)q.Descendants(Cmn + "Limit").Single();
            List<object> found;
            lock (Book)
                found = Book.Where(e => Match(filters, e, cmp)).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Skip(offset).Take(limit).Select(Json).ToList();
            // Read back the way the device turns its XML into JSON: one element is an object, several an array.
            var contacts = new Dictionary<string, object>();
            if (found.Count > 0) contacts["Contact"] = found.Count == 1 ? found[0] : found;
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "Contacts", contacts } });
            return Envelope("<ctj:SearchContactByJSONResponse xmlns:ctj=\"" + ContactNs + "/json\"><JSONData>" +
                WebUtility.HtmlEncode(json) + "</JSONData></ctj:SearchContactByJSONResponse>");
        }

        static bool Match(XElement f, Entry e, StringComparison cmp)
        {
            string op = (string)f.Attribute("op");
            if (f.Name == Ct + "Filters")
                return op == "or" ? f.Elements().Any(x => Match(x, e, cmp)) : f.Elements().All(x => Match(x, e, cmp));
            string key = (string)f.Attribute("key");
            string value = key == "Identifier" ? e.Id.ToString() : key == "DisplayName" ? e.Name : null;
            if (op == "isNotNull") return value != null;
            if (op == "equal") return string.Equals(value, f.Value, cmp);
            throw new NotSupportedException("filter op " + op);
        }

        static object Json(Entry e)
        {
            var server = new Dictionary<string, object>
            {
                { "Type", e.Type }, { "Address", Text(e.Address) }, { "Port", e.Port }, { "UserName", Text(e.User) },
                { "Volume", Text(e.Volume) }, { "Path", Text(e.Path) }
            };
            // The device never gives a password back, only that one is stored.
            if (e.Password.Length > 0)
                using (var sha = SHA256.Create()) server["EncryptedPassword"] = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(e.Password)));
            return new Dictionary<string, object>
            {
                { "Identifier", e.Id.ToString() }, { "Type", "Destination" }, { "Favorite", e.Favorite ? "true" : "false" },
                { "DisplayName", Text(e.Name) }, { "Destination", new Dictionary<string, object> { { "Type", "Server" }, { "Server", server } } }
            };
        }

        /// <summary>An xml:space="preserve" element as JSON: its text under #text, none when empty.</summary>
        static object Text(string s)
        {
            var d = new Dictionary<string, object> { { "@xml:space", "preserve" } };
            if (s.Length > 0) d["#text"] = s;
            return d;
        }

        static HttpResponse Envelope(string body)
        {
            return HttpResponse.Text("<soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>",
                "text/xml; charset=utf-8");
        }

        // A refused call answers 200 with the fault in the body, where XeroxAddressBook looks for it.
        static HttpResponse Fault(string code, string reason)
        {
            return Envelope("<soap:Fault><faultcode>soap:" + code + "</faultcode><faultstring>" + reason + "</faultstring></soap:Fault>");
        }
    }
}
