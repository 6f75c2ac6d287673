using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrinterSetup
{
    internal static class CanonListIndex
    {
        /// <summary>
        /// Returns false on any parse failure, missing page "11" or missing "AdrsNum"; count is 0
        /// unless the whole chain succeeds.
        /// </summary>
        internal static bool Count(string html, out int count)
        {
            count = 0;
            try
            {
                // The lazy match stops at the first "}" followed by optional spaces and ";", so a
                // nested object whose closing brace is directly followed by ";" inside a string
                // would end the capture early; the reader then rejects the truncated text and the
                // method returns false.
                var match = Regex.Match(html, "var\\s+AdrsBookList\\s*=\\s*(\\{.*?\\})\\s*;", RegexOptions.Singleline);
                if (!match.Success) return false;
                var top = new Reader(match.Groups[1].Value).Parse() as Dictionary<string, object>;
                if (top == null || !top.ContainsKey("11")) return false;
                var page = top["11"] as Dictionary<string, object>;
                object raw;
                // The count is accepted only within 0 to 1000, the same range Add allows for entry
                // ids.
                return page != null && page.TryGetValue("AdrsNum", out raw) &&
                    int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out count) && count >= 0 && count <= 1000;
            }
            catch { return false; }
        }
        /// <summary>
        /// Fails as a whole rather than returning partial results: any malformed row, duplicate id
        /// or mismatch with the page's entry list clears the candidates and returns false.
        /// </summary>
        internal static bool Candidates(string html, string name, out List<string> ids)
        {
            ids = new List<string>();
            try
            {
                var rows = new Dictionary<string, Dictionary<string, object>>();
                // Several adrsList assignments may appear on one page; all are merged into one
                // table, and an id repeated across them is rejected by Add.
                var matches = Regex.Matches(html, "var\\s+adrsList\\s*=\\s*(\\{.*?\\}|\\[.*?\\])\\s*;", RegexOptions.Singleline);
                if (matches.Count == 0) return false;
                foreach (Match match in matches)
                {
                    object root = new Reader(match.Groups[1].Value).Parse();
                    var objectRows = root as Dictionary<string, object>;
                    var arrayRows = root as List<object>;
                    if (objectRows != null)
                    {
                        foreach (var pair in objectRows)
                        {
                            var row = pair.Value as Dictionary<string, object>;
                            if (row == null) return false;
                            Add(rows, pair.Key, row);
                        }
                    }
                    else if (arrayRows != null)
                    {
                        foreach (var item in arrayRows)
                        {
                            var row = item as Dictionary<string, object>;
                            if (row == null || !row.ContainsKey("id")) return false;
                            Add(rows, Convert.ToString(row["id"], CultureInfo.InvariantCulture), row);
                        }
                    }
                    else return false;
                }
                var ordered = CanonAddressBook.EntryIds(html);
                // The parsed rows must match the entry list one for one, so a row missing from
                // either source makes the whole lookup fail instead of silently skipping it.
                if (rows.Count != ordered.Count) return false;
                foreach (var id in ordered)
                {
                    Dictionary<string, object> row;
                    if (!rows.TryGetValue(id, out row) || !row.ContainsKey("nm") || !(row["nm"] is string)) return false;
                    var raw = ((string)row["nm"]).Trim();
                    // Both raw and HTML-decoded forms are compared, so "A&amp;B" on the page
                    // matches a typed "A&B" as well as the literal text.
                    var decoded = WebUtility.HtmlDecode(raw).Trim();
                    var rawOtherName = "";
                    var decodedOtherName = "";
                    object other;
                    if (row.TryGetValue("ot", out other))
                    {
                        if (!(other is string)) return false;
                        rawOtherName = ((string)other).Trim();
                        decodedOtherName = WebUtility.HtmlDecode(rawOtherName).Trim();
                    }
                    // An entry matches on either its "nm" or "ot" value; several ids can match the
                    // same name, and the caller gets them in page order.
                    if (raw == name || decoded == name || rawOtherName == name || decodedOtherName == name) ids.Add(id);
                }
                return true;
            }
            catch { ids.Clear(); return false; }
        }
        private static void Add(Dictionary<string, Dictionary<string, object>> rows, string key, Dictionary<string, object> row)
        {
            int id;
            // Keys are normalised through int parsing, so "007" and "7" count as the same id and
            // the second one throws.
            if (!int.TryParse(key, out id) || id < 1 || id > 1000 || rows.ContainsKey(id.ToString())) throw new FormatException();
            rows.Add(id.ToString(), row);
        }
        /// <summary>
        /// Minimal parser for the JavaScript object literals on the copier page: accepts single or
        /// double quotes and unquoted keys, but rejects duplicate keys, trailing text and nesting
        /// deeper than 12.
        /// </summary>
        private sealed class Reader
        {
            private readonly string text;
            private int position;
            /// <summary>
            /// Input over 1 MiB is refused before parsing, which bounds work on an oversized page.
            /// </summary>
            public Reader(string value) { if (value.Length > 1048576) throw new FormatException(); text = value; }
            private void Space() { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
            private bool Take(char c) { Space(); if (position < text.Length && text[position] == c) { position++; return true; } return false; }
            private void Need(char c) { if (!Take(c)) throw new FormatException(); }
            public object Parse()
            {
                var value = Value(0);
                Space();
                if (position != text.Length) throw new FormatException();
                return value;
            }
            private object Value(int depth)
            {
                if (depth > 12) throw new FormatException();
                Space();
                if (position >= text.Length) throw new FormatException();
                char c = text[position];
                if (c == '\'' || c == '"') return String();
                if (Take('{'))
                {
                    var table = new Dictionary<string, object>();
                    if (Take('}')) return table;
                    do
                    {
                        Space();
                        // Unquoted keys go through Token, so keys may only hold letters, digits
                        // and "_$.-+".
                        string key = text[position] == '\'' || text[position] == '"' ? String() : Token();
                        Need(':');
                        if (table.ContainsKey(key)) throw new FormatException();
                        table.Add(key, Value(depth + 1));
                        if (Take('}')) return table;
                        Need(',');
                    } while (!Take('}'));
                    return table;
                }
                if (Take('['))
                {
                    var list = new List<object>();
                    if (Take(']')) return list;
                    do
                    {
                        list.Add(Value(depth + 1));
                        if (Take(']')) return list;
                        Need(',');
                    } while (!Take(']'));
                    return list;
                }
                var token = Token();
                if (token == "null") return null;
                if (token == "true") return true;
                if (token == "false") return false;
                double number;
                // Every number becomes a double; callers convert back through invariant-culture
                // strings, so 5 is seen as "5".
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
                throw new FormatException();
            }
            private string Token()
            {
                Space();
                int start = position;
                while (position < text.Length && (char.IsLetterOrDigit(text[position]) || "_$.-+".IndexOf(text[position]) >= 0)) position++;
                if (start == position) throw new FormatException();
                return text.Substring(start, position - start);
            }
            private string String()
            {
                char quote = text[position++];
                var value = new StringBuilder();
                while (position < text.Length)
                {
                    char c = text[position++];
                    if (c == quote) return value.ToString();
                    if (c == '\\')
                    {
                        if (position >= text.Length) throw new FormatException();
                        char e = text[position++];
                        switch (e)
                        {
                            case 'u':
                                if (position + 4 > text.Length) throw new FormatException();
                                value.Append((char)int.Parse(text.Substring(position, 4), NumberStyles.HexNumber));
                                position += 4;
                                break;
                            case 'x':
                                if (position + 2 > text.Length) throw new FormatException();
                                value.Append((char)int.Parse(text.Substring(position, 2), NumberStyles.HexNumber));
                                position += 2;
                                break;
                            case 'n': value.Append('\n'); break;
                            case 'r': value.Append('\r'); break;
                            case 't': value.Append('\t'); break;
                            case 'b': value.Append('\b'); break;
                            case 'f': value.Append('\f'); break;
                            case '"': case '\'': case '/': case '\\': value.Append(e); break;
                            default: throw new FormatException();
                        }
                    }
                    else value.Append(c);
                    // Each string is capped at 65536 characters after unescaping.
                    if (value.Length > 65536) throw new FormatException();
                }
                throw new FormatException();
            }
        }
    }

    internal sealed class CanonMailDialog : Form
    {
        private readonly TextBox ip, name, email, adminPass;
        private readonly Label adminLabel, adminHint;
        private readonly ComboBox models;
        private readonly CheckBox favorite;
        /// <summary>
        /// The password is only passed on for the GX7000 choice; other models always get an empty
        /// string even if text was typed earlier.
        /// </summary>
        public string AdminPassword { get { return IsGx7000 ? adminPass.Text : ""; } }
        /// <summary>
        /// These flags depend on the order of the items added to the model list, so reordering that
        /// list changes which vendor path runs.
        /// </summary>
        public bool IsN500 { get { return models.SelectedIndex == 1; } }
        public bool IsSindohD { get { return models.SelectedIndex == 2; } }
        public bool IsKyocera { get { return models.SelectedIndex == 3 || models.SelectedIndex == 4; } }
        public bool IsMa3500 { get { return models.SelectedIndex == 4; } }
        public bool IsGx7000 { get { return models.SelectedIndex == 5; } }
        public bool Favorite { get { return favorite.Checked; } }
        public string CopierIp { get { return ip.Text.Trim(); } }
        public string EntryName { get { return name.Text.Trim(); } }
        public string Email { get { return email.Text.Trim(); } }

        public CanonMailDialog(string initialEmail)
        {
            Text = "이메일 주소록 등록";
            ClientSize = new Size(440, 324);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Theme.Card;
            Font = Theme.F(9.5f);
            Controls.Add(Theme.MakeLabel("이메일 수신처를 주소록에 등록합니다.", 20, 18, Theme.F(12f, FontStyle.Bold), Theme.Text));
            Controls.Add(Theme.MakeLabel("기존 SMTP 설정을 사용합니다.", 20, 50, Theme.F(9f), Theme.Muted));
            Controls.Add(Theme.MakeLabel("복합기 모델", 20, 88, Theme.F(9.5f), Theme.Text));
            models = new ComboBox { Location = new Point(124, 84), Width = 292, DropDownStyle = ComboBoxStyle.DropDownList };
            models.Items.AddRange(new object[] { "캐논 C3326", "신도리코 N500", "신도리코 D 시리즈 (D450·D470 등)", "교세라 M6630cidn", "교세라 MA3500cifx", "캐논 GX7000 (이름은 영문)" });
            models.SelectedIndex = 0;
            Controls.Add(models);
            ip = Row("복합기 IP", 120, "");
            name = Row("주소록 이름", 156, "");
            name.MaxLength = 24;
            email = Row("받을 이메일", 192, initialEmail ?? "");
            email.MaxLength = 128;
            favorite = new CheckBox { Text = "신도리코 상용에 등록", Checked = true, Enabled = false, AutoSize = true, Location = new Point(124, 230) };
            Controls.Add(favorite);
            adminLabel = Theme.MakeLabel("관리자 암호", 20, 232, Theme.F(9.5f), Theme.Text);
            adminLabel.Visible = false;
            Controls.Add(adminLabel);
            adminPass = new TextBox { Location = new Point(124, 228), Width = 292, UseSystemPasswordChar = true, MaxLength = 32, Visible = false };
            Controls.Add(adminPass);
            adminHint = Theme.MakeLabel("관리자 암호가 설정된 장비만 입력 (저장하지 않음)", 124, 254, Theme.F(8.5f), Theme.Muted);
            adminHint.Visible = false;
            Controls.Add(adminHint);
            // Limits follow the chosen model: e-mail 320 for Sindoh, 60 for GX7000, otherwise 128;
            // name 16 for GX7000, otherwise 24. Shortening MaxLength trims text already typed.
            models.SelectedIndexChanged += (a, b) => { favorite.Enabled = IsN500 || IsSindohD; favorite.Visible = !IsGx7000; adminLabel.Visible = adminPass.Visible = adminHint.Visible = IsGx7000; if (!IsGx7000) adminPass.Clear(); email.MaxLength = IsN500 || IsSindohD ? 320 : IsGx7000 ? 60 : 128; name.MaxLength = IsGx7000 ? 16 : 24; };
            var ok = Theme.Primary("등록", 214, 273, 96, 36);
            ok.Click += (a, b) =>
            {
                System.Net.IPAddress parsedIp;
                // Only IPv4 literals are accepted; host names and IPv6 addresses are refused
                // before any field check.
                if (!System.Net.IPAddress.TryParse(CopierIp, out parsedIp) || parsedIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                try
                {
                    // Each model has its own validator; any ArgumentException keeps the dialog
                    // open with its message instead of closing it.
                    if (IsGx7000) { CanonGxAddressBook.ValidateEmail(EntryName, Email); CanonGxAddressBook.ValidateAdminPassword(AdminPassword); }
                    else if (IsKyocera) KyoceraAddressBook.ValidateEmail(CopierIp, EntryName, KyoceraAddressBook.EnglishName(EntryName), Email);
                    else if (IsN500 || IsSindohD) CopierAbbr.ValidateN500Email(EntryName, Email);
                    else CanonAddressBook.ValidateEmail(EntryName, Email);
                }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message); return; }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            var cancel = Theme.Secondary("취소", 320, 273, 96, 36);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private TextBox Row(string label, int y, string value)
        {
            Controls.Add(Theme.MakeLabel(label, 20, y + 4, Theme.F(9.5f), Theme.Text));
            var box = new TextBox { Location = new Point(124, y), Width = 292, Text = value };
            Controls.Add(box);
            return box;
        }
    }


}
