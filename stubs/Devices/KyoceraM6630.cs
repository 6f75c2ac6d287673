// Stand-in for the Kyocera ECOSYS M6630cidn's Command Center web pages (not the real device): the
// menu, the address list with paging, the new-contact / detail frame and its submit, keeping the
// address book in memory. The pages follow the scripts in src/KyoceraAddressBook.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Devices
{
    class KyoceraM6630 : Device
    {
        const int PageSize = 10;
        static readonly string[][] Fields = {
            new[] { "arg07_Name", "이름" }, new[] { "arg25_furi", "이름(영문)" }, new[] { "arg08_Email", "이메일 주소" },
            new[] { "arg09_SMBAddress", "SMB 호스트 이름" }, new[] { "arg38", "SMB 포트" }, new[] { "arg10_SMBPathName", "SMB 경로" },
            new[] { "arg11_SMBLoginName", "SMB 로그인 사용자 이름" }, new[] { "SMBPassword", "SMB 로그인 비밀번호" },
            new[] { "arg13_FTPAddress", "FTP 호스트 이름" }, new[] { "arg39", "FTP 포트" }, new[] { "arg14_FTPPathName", "FTP 경로" },
            new[] { "arg15_FTPLoginName", "FTP 로그인 사용자 이름" }, new[] { "FTPPassword", "FTP 로그인 비밀번호" }, new[] { "arg17_FAXNumber", "FAX 번호" } };
        /// <summary>The address book: entry number -> field values (names as in the form).</summary>
        public readonly SortedDictionary<int, Dictionary<string, string>> Book = new SortedDictionary<int, Dictionary<string, string>>();

        public KyoceraM6630(string ip) : base(ip)
        {
            Mib["1.3.6.1.2.1.1.1.0"] = "KYOCERA Document Solutions Printing System";
            Mib["1.3.6.1.2.1.1.5.0"] = "KM6630";
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = "ECOSYS M6630cidn";
        }

        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        static string F(Dictionary<string, string> entry, string name) { string v; return entry.TryGetValue(name, out v) ? v : ""; }
        static HttpResponse Page(string body) { return HttpResponse.Text("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{font:13px sans-serif;margin:4px}td{padding:1px 4px}</style></head><body>" + body + "</body></html>"); }

        protected override HttpResponse Handle(HttpRequest r)
        {
            var q = r.QueryFields; string v;
            int number = q.TryGetValue("arg5", out v) ? int.Parse(v) : 0;
            lock (Book)
            {
                if (r.Path == "/") return Page("<div>Command Center RX &middot; ECOSYS M6630cidn</div>"
                    + "<div style=\"position:absolute;left:4px;top:30px;width:130px\"><div>홈</div><div onclick=\"document.getElementById('sub').style.display='block'\">주소장</div>"
                    + "<div id=\"sub\" style=\"display:none;padding-left:10px\"><div onclick=\"document.getElementById('main').src='/AddrBook_Addr_List.htm?arg1=1&amp;arg2=0&amp;arg3='\">본체 주소장</div></div></div>"
                    + "<iframe id=\"main\" style=\"position:absolute;left:140px;top:30px;width:640px;height:540px;border:0\"></iframe>");
                if (r.Path == "/AddrBook_Addr_List.htm") return List(q.TryGetValue("arg1", out v) ? int.Parse(v) : 1);
                if (r.Path == "/AddrBook_Addr_NewCntct_Prpty.htm") return Contact(number);
                if (r.Path == "/AddrBook_Addr_Submit.cgi" && r.Method == "POST") return Submit(number, r.Form);
            }
            return null;
        }

        HttpResponse List(int page)
        {
            var rows = new StringBuilder();
            var shown = Book.Skip((page - 1) * PageSize).Take(PageSize).ToList();
            foreach (var e in shown)
                rows.AppendFormat("<tr><td><input type=\"checkbox\" id=\"cusdoc{0}\"></td><td><a>{0:000}</a></td><td><a href=\"#\" onclick=\"show('arg4=1&amp;arg5={0}');return false\">{1}</a></td><td>{2}</td></tr>",
                    e.Key, H(F(e.Value, "arg07_Name")), H(F(e.Value, "arg08_Email") + F(e.Value, "arg09_SMBAddress") + F(e.Value, "arg13_FTPAddress")));
            var pages = new StringBuilder();
            for (int p = 1; p == 1 || (p - 1) * PageSize < Book.Count; p++)
                pages.Append(p == page ? "<b>" + p + "</b> " : "<a href=\"?arg1=" + p + "&amp;arg2=0&amp;arg3=\">" + p + "</a> ");
            int first = shown.Count == 0 ? 0 : (page - 1) * PageSize + 1;
            return Page("<input type=\"button\" value=\"추가\" data-bind=\"click: AddrxAdd\"><table>" + rows + "</table><div id=\"anchor\">" + pages + "</div>"
                + "<div data-bind=\"html: addressText\">" + first + " - " + (first == 0 ? 0 : first + shown.Count - 1) + " / " + Book.Count + "</div>"
                + "<script>function show(q){var f=document.createElement('iframe');f.src='AddrBook_Addr_NewCntct_Prpty.htm?'+q;f.style.cssText='position:absolute;left:0;top:0;width:100%;height:100%;border:0;background:#fff';document.body.appendChild(f);}"
                + "document.querySelector('[data-bind=\"click: AddrxAdd\"]').onclick=function(){show('arg4=0');};</script>");
        }

        /// <summary>Number 0 is the new-contact form with the lowest free number; otherwise the entry's detail, ready to edit.</summary>
        HttpResponse Contact(int number)
        {
            Dictionary<string, string> entry = new Dictionary<string, string> { { "arg38", "445" }, { "arg39", "21" } };
            if (number != 0 && !Book.TryGetValue(number, out entry)) return HttpResponse.NotFound();
            int shownNumber = number != 0 ? number : Enumerable.Range(1, 250).FirstOrDefault(n => !Book.ContainsKey(n));
            var form = new StringBuilder("<form method=\"post\" action=\"AddrBook_Addr_Submit.cgi?arg4=" + (number == 0 ? 0 : 1) + "&amp;arg5=" + number + "\"><table>");
            form.Append("<tr><td>번호</td><td><input name=\"arg06_sID\" value=\"" + shownNumber + "\"" + (number == 0 ? "" : " readonly") + "></td></tr>");
            foreach (var f in Fields)
            {
                bool secret = f[0].EndsWith("Password");
                form.Append("<tr><td>" + f[1] + "</td><td><input name=\"" + f[0] + "\" type=\"" + (secret ? "password" : "text") + "\" value=\"" + (secret ? "" : H(F(entry, f[0]))) + "\"></td></tr>");
            }
            return Page(form + "</table><input type=\"submit\" name=\"submit001\" value=\"저장\"></form>");
        }

        /// <summary>Stores a new entry under the form's free number, or edits one (an empty password keeps the stored one); then the list reloads, which closes the form.</summary>
        HttpResponse Submit(int number, Dictionary<string, string> form)
        {
            int id = number;
            if (number == 0 && (!int.TryParse(F(form, "arg06_sID"), out id) || id < 1 || id > 250 || Book.ContainsKey(id))) return Page("번호를 사용할 수 없습니다.");
            if (number != 0 && !Book.ContainsKey(id)) return Page("항목이 없습니다.");
            if (F(form, "arg07_Name").Trim().Length == 0) return Page("이름을 입력해 주세요.");
            var entry = number == 0 ? new Dictionary<string, string>() : Book[id];
            foreach (var f in Fields)
                if (!(f[0].EndsWith("Password") && F(form, f[0]).Length == 0 && number != 0)) entry[f[0]] = F(form, f[0]);
            Book[id] = entry;
            return Page("<script>parent.location.reload();</script>");
        }
    }
}
