using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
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
