// Stand-in for a Canon MF756C remote UI (not a real device): the system manager login with ID/PIN,
// the address list of favourites 01-19, the new, register, edit and property pages of a file (SMB)
// destination, exactly as CanonMfSmb.cs drives them, with the favourites kept in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Devices
{
    class CanonMf756 : Device
    {
        internal sealed class Entry { public string Name, Host, Folder, User, Password; }

        public string AdminId = "7000000", AdminPin = "7000000";
        /// <summary>Favourites by number 1-19; a missing number is an empty slot.</summary>
        public readonly Dictionary<int, Entry> Favorites = new Dictionary<int, Entry>();
        // Session cookie -> the iToken its forms carry.
        readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        public CanonMf756(string ip) : base(ip)
        {
            Mib["1.3.6.1.2.1.1.1.0"] = "Canon MF756C /P";
            Mib["1.3.6.1.2.1.1.5.0"] = "MF756C";
            Mib["1.3.6.1.2.1.25.3.2.1.3.1"] = "Canon MF756C";
        }

        const string LoginHtml = "<html><body><form name=\"LOGIN\" action=\"/checkLogin.cgi\" method=\"post\">" +
            "<input type=\"radio\" name=\"i0012\" value=\"1\" checked>시스템 관리자 모드" +
            "<p>시스템 관리자 ID <input type=\"text\" name=\"i0014\" maxlength=\"7\"></p>" +
            "<p>시스템 관리자 PIN <input type=\"password\" name=\"i0016\" maxlength=\"7\"></p>" +
            "<input type=\"submit\" value=\"로그인\"></form></body></html>";

        protected override HttpResponse Handle(HttpRequest request)
        {
            lock (this)
            {
                if (request.Path == "/") return HttpResponse.Redirect("/login.html");
                if (request.Path == "/login.html") return HttpResponse.Text(LoginHtml);
                var form = request.Form;
                if (request.Path == "/checkLogin.cgi")
                {
                    if (Field(form, "i0014") != AdminId || Field(form, "i0016") != AdminPin) return HttpResponse.Redirect("/login.html?err=1");
                    string id = Guid.NewGuid().ToString("N");
                    _sessions[id] = Guid.NewGuid().ToString("N");
                    var ok = HttpResponse.Redirect("/a_addresslist.html");
                    ok.Headers["Set-Cookie"] = "sessionid=" + id + "; path=/";
                    return ok;
                }
                string token;
                if (!_sessions.TryGetValue(request.Cookie("sessionid") ?? "", out token)) return HttpResponse.Text(LoginHtml);
                int no;
                int.TryParse(request.Path.StartsWith("/cgi/") ? Field(form, request.Path == "/cgi/m_addresslist.cgi" ? "i2200" : "no") : Field(request.QueryFields, "no"), out no);
                Entry e = null;
                if (request.Path != "/a_addresslist.html" && (no < 1 || no > 19)) return HttpResponse.Text("잘못된 번호입니다.", "text/html; charset=utf-8", 400);
                Favorites.TryGetValue(no, out e);
                if (request.Path.StartsWith("/cgi/") && Field(form, "iToken") != token) return HttpResponse.Text(LoginHtml);
                switch (request.Path)
                {
                    case "/a_addresslist.html": return HttpResponse.Text(List(token));
                    case "/cgi/m_addresslist.cgi": return HttpResponse.Redirect((e == null ? "/a_new.html?no=" : "/a_file_prop.html?no=") + no);
                    case "/a_new.html":
                        return HttpResponse.Text("<html><body>수신인 종류 선택 <a href=\"/a_file_regist.html?no=" + no + "\">파일</a></body></html>");
                    case "/a_file_regist.html":
                        if (e != null) return HttpResponse.Redirect("/a_file_prop.html?no=" + no);
                        return HttpResponse.Text(EditForm("/cgi/a_file_regist.cgi", token, no, new Entry(),
                            "<select name=\"i2091\"><option value=\"4\" selected>Windows (SMB)</option></select>"));
                    case "/a_file_edit.html":
                        if (e == null) return HttpResponse.Redirect("/a_new.html?no=" + no);
                        return HttpResponse.Text(EditForm("/cgi/a_file_edit.cgi", token, no, e, "Windows (SMB)"));
                    case "/a_file_prop.html":
                        if (e == null) return HttpResponse.Redirect("/a_new.html?no=" + no);
                        return HttpResponse.Text("<html><body><table>" + Row("명칭", e.Name) + Row("프로토콜", "Windows (SMB)") + Row("호스트명", e.Host) +
                            Row("폴더 경로", e.Folder) + Row("사용자명", e.User) + Row("비밀번호", e.Password != null ? "설정함" : "설정 안 함") + "</table>" +
                            "<a href=\"/a_file_edit.html?no=" + no + "\">편집</a></body></html>");
                    case "/cgi/a_file_regist.cgi":
                    case "/cgi/a_file_edit.cgi":
                        bool edit = request.Path == "/cgi/a_file_edit.cgi";
                        if (edit != (e != null) || (!edit && Field(form, "i2091") != "4")) return HttpResponse.Text("저장할 수 없습니다.", "text/html; charset=utf-8", 400);
                        var saved = new Entry { Name = Field(form, "i2021"), Host = Field(form, "i2032"), Folder = Field(form, "i2042"), User = Field(form, "i2052") };
                        if (saved.Name.Length == 0 || saved.Name.Length > 16 || saved.Host.Length == 0 || saved.Host.Length > 128 || saved.Folder.Length > 128 || saved.User.Length > 32)
                            return HttpResponse.Text("입력값을 확인해 주세요.", "text/html; charset=utf-8", 400);
                        // The password is kept only when "password setting" is on; an empty one on edit keeps the old.
                        saved.Password = Field(form, "i2080") != "1" ? null : Field(form, "i2062").Length > 0 ? Field(form, "i2062") : e == null ? "" : e.Password;
                        Favorites[no] = saved;
                        return HttpResponse.Redirect("/a_addresslist.html");
                }
                return null;
            }
        }

        static string Field(Dictionary<string, string> fields, string key) { string v; return fields.TryGetValue(key, out v) ? v : ""; }
        static string Row(string label, string value) { return "<tr><th>" + label + ":</th><td>" + WebUtility.HtmlEncode(value ?? "") + "</td></tr>"; }

        string List(string token)
        {
            var b = new StringBuilder("<html><body><a href=\"/a_addresslist.html\">주소록</a><form name=\"ADDRESSLIST\" action=\"/cgi/m_addresslist.cgi\" method=\"post\">" +
                "<input type=\"hidden\" name=\"iToken\" value=\"" + token + "\"><input type=\"hidden\" name=\"i2200\" value=\"\"></form><table>");
            for (int n = 1; n <= 19; n++)
            {
                Entry e;
                bool used = Favorites.TryGetValue(n, out e);
                string link = "<a href=\"javascript:addressListLink(" + n + ")\">";
                b.Append("<tr><td><img src=\"/media/" + (used ? "ad_file.png" : "ad_dot.png") + "\"></td><td>" + link + n.ToString("00") + "</a></td><td>" +
                    link + (used ? WebUtility.HtmlEncode(e.Name) : "미등록") + "</a></td></tr>");
            }
            return b.Append("</table></body></html>").ToString();
        }

        static string EditForm(string action, string token, int no, Entry e, string protocol)
        {
            return "<html><body><form name=\"FILE\" action=\"" + action + "\" method=\"post\">" +
                "<input type=\"hidden\" name=\"iToken\" value=\"" + token + "\"><input type=\"hidden\" name=\"no\" value=\"" + no + "\"><table>" +
                "<tr><td>명칭</td><td><input type=\"text\" name=\"i2021\" maxlength=\"16\" value=\"" + WebUtility.HtmlEncode(e.Name ?? "") + "\"></td></tr>" +
                "<tr><td>프로토콜</td><td>" + protocol + "</td></tr>" +
                "<tr><td>호스트명</td><td><input type=\"text\" name=\"i2032\" maxlength=\"128\" value=\"" + WebUtility.HtmlEncode(e.Host ?? "") + "\"></td></tr>" +
                "<tr><td>폴더 경로</td><td><input type=\"text\" name=\"i2042\" maxlength=\"128\" value=\"" + WebUtility.HtmlEncode(e.Folder ?? "") + "\"></td></tr>" +
                "<tr><td>사용자명</td><td><input type=\"text\" name=\"i2052\" maxlength=\"32\" value=\"" + WebUtility.HtmlEncode(e.User ?? "") + "\"></td></tr>" +
                "<tr><td>비밀번호 설정</td><td><input type=\"hidden\" name=\"i2080\" value=\"0\"><input type=\"checkbox\" name=\"i2080\" value=\"1\"" +
                (e.Password != null ? " checked" : "") + "></td></tr>" +
                "<tr><td>비밀번호</td><td><input type=\"password\" name=\"i2062\" maxlength=\"32\" value=\"\"></td></tr>" +
                "</table><input type=\"submit\" value=\"확인\"></form></body></html>";
        }
    }
}
