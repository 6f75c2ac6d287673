/*
 * A modal dialog collects the copier's IPv4 address, an address-book entry name, the receiving
 * host and the copier model, and shows a read-only preview of the FTP values to type into the
 * copier. The port, folder path, user and password given to the constructor stay fixed, and only
 * the name and host fields refresh the preview. After an OK close, the caller reads Host,
 * CopierIp, EntryName, the model flags and AutoRegister. AutoRegister is true only when the
 * auto-register button passed validation, and false when the manual-completion button closed the
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace PrinterSetup
{
    // 복합기 FTP 주소록 등록 도우미: 입력할 값 미리보기 + 웹 열기 / 자동 등록 / 직접 등록 완료.
    class FtpManualAddressDialog : Form
    {
        private ComboBox hosts;
        private ComboBox models;
        private TextBox name;
        private TextBox copier;
        private TextBox info;
        /// <summary>
        /// Because hosts is a DropDownList, this is always one of the entries added in the
        /// constructor.
        /// </summary>
        public string Host { get { return hosts.Text.Trim(); } }
        public string CopierIp { get { return copier.Text.Trim(); } }
        public string EntryName { get { return name.Text.Trim(); } }
        public bool AutoRegister { get; private set; }
        /// <summary>
        /// The model flags depend on the item order in the models list. Index 0 leaves all three
        /// false, which sends auto-register to the default validator.
        /// </summary>
        public bool IsN500 { get { return models.SelectedIndex == 1; } }   // N500 신도리코
        public bool IsKyocera { get { return models.SelectedIndex == 2 || models.SelectedIndex == 3; } } // 교세라 M6630cidn / MA3500cifx
        public bool IsMa3500 { get { return models.SelectedIndex == 3; } }
        public bool Favorite { get { return true; } }               // 별표 지정 고정

        // 복합기 IP와 주소록 이름을 미리 채우고 자동 등록 버튼은 끈다.
        public void SetDestination(string ip, string title)
        {
            copier.Text = ip;
            name.Text = title;
            // This finds the button by its caption among the form's direct children, so renaming
            // that caption in the constructor silently stops the disabling.
            foreach (Control c in Controls)
                if (c is Button && c.Text == "자동 등록") c.Enabled = false;
        }

        public FtpManualAddressDialog(string host, int port, string user, string pass, string root)
        {
            Text = "복합기 FTP 주소록 등록 도우미";
            Font = Theme.F(9.5f);
            BackColor = Color.White;
            ClientSize = new Size(520, 488);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            Controls.Add(Theme.MakeLabel("C3326·N500·M6630·MA3500 자동 등록 / 다른 모델은 웹에서 등록", 20, 16,
                Theme.F(11, FontStyle.Bold), Theme.Text));
            Controls.Add(Theme.MakeLabel("복합기 IP", 20, 97, Theme.F(9.5f), Theme.Text));
            copier = new TextBox { Location = new Point(120, 92), Width = 260 };
            Controls.Add(copier);

            Controls.Add(Theme.MakeLabel("주소록 이름", 20, 137, Theme.F(9.5f), Theme.Text));
            name = new TextBox { Location = new Point(120, 132), Width = 360 };
            Controls.Add(name);

            Controls.Add(Theme.MakeLabel("받을 PC", 20, 177, Theme.F(9.5f), Theme.Text));
            hosts = new ComboBox { Location = new Point(120, 172), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // The machine name comes first, then local addresses not already listed, and the
            // passed host only if it is still missing.
            hosts.Items.Add(Environment.MachineName);
            foreach (var ip in Snmp.LocalAddresses())
                if (!hosts.Items.Contains(ip)) hosts.Items.Add(ip);
            // The host must be listed, or setting SelectedItem on the DropDownList below leaves
            // nothing selected.
            if (!hosts.Items.Contains(host)) hosts.Items.Add(host);
            hosts.SelectedItem = host;
            Controls.Add(hosts);

            Controls.Add(Theme.MakeLabel("복합기 모델", 20, 57, Theme.F(9.5f), Theme.Text));
            models = new ComboBox { Location = new Point(120, 52), Width = 360,
                DropDownStyle = ComboBoxStyle.DropDownList };
            models.Items.AddRange(new object[] { "캐논 C3326", "신도리코 N500",
                "교세라 M6630cidn", "교세라 MA3500cifx" });
            models.SelectedIndex = 0;   // 기본: 캐논 C3326
            Controls.Add(models);

            info = new TextBox
            {
                Location = new Point(20, 218), Size = new Size(480, 174),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(info);
            // The password appears only as a placeholder. The model choice is not in the preview,
            // and changing it does not refresh the text.
            Action update = delegate
            {
                info.Text = "이름: " + name.Text
                    + "\r\n호스트(서버): " + Host + "\r\n포트: " + port + "\r\n경로: " + root
                    + "\r\n사용자명: " + user + "\r\n암호: (입력됨)"
                    + "\r\n전송 방식: 패시브(PASV)"
                    + "\r\n\r\n자동 등록은 [자동 등록], 웹 저장 후에는 [직접 등록 완료]를 누르세요.";
            };
            name.TextChanged += delegate { update(); };
            hosts.SelectedIndexChanged += delegate { update(); };
            // This fills the preview once before the dialog is shown.
            update();

            var web = Theme.Secondary("웹 열기", 390, 90, 90, 30);
            web.Click += delegate
            {
                IPAddress ip;
                if (!IPAddress.TryParse(copier.Text.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                // Model index 3 opens over https; all other models use http.
                try { System.Diagnostics.Process.Start((IsMa3500 ? "https://" : "http://") + copier.Text.Trim() + "/"); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            };
            Controls.Add(web);

            var copy = Theme.Secondary("입력값 복사", 20, 438, 108, 36);
            // A clipboard failure is ignored, and the dialog stays open.
            copy.Click += delegate { try { Clipboard.SetText(info.Text); } catch { } };

            var done = Theme.Secondary("직접 등록 완료", 274, 438, 106, 36);
            done.Click += delegate
            {
                // Manual completion checks only the name; the copier IP is not validated here.
                if (string.IsNullOrWhiteSpace(name.Text)) { MessageBox.Show(this, "주소록 이름을 입력해 주세요."); return; }
                DialogResult = DialogResult.OK;
            };

            var apply = Theme.Primary("자동 등록", 138, 438, 126, 36);
            apply.Click += delegate
            {
                IPAddress ip;
                if (!IPAddress.TryParse(CopierIp, out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                { MessageBox.Show(this, "복합기 IPv4 주소를 입력해 주세요."); return; }
                try
                {
                    // A validator rejects bad values by throwing ArgumentException, and its
                    // message is shown while the dialog stays open. Other exception types are not
                    // caught here. Only the index 2/3 path also passes the copier IP.
                    if (IsKyocera) KyoceraAddressBook.ValidateFtp(CopierIp, EntryName, Host, port, root, user, pass);
                    else if (IsN500) CopierAbbr.ValidateN500Ftp(EntryName, Host, port, root, user, pass);
                    else CanonAddressBook.ValidateFtp(EntryName, Host, port, root, user, pass);
                }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message); return; }
                // AutoRegister is set before DialogResult, which closes the modal dialog, so the
                // caller sees both.
                AutoRegister = true;
                DialogResult = DialogResult.OK;
            };

            var cancel = Theme.Secondary("닫기", 390, 438, 110, 36);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(copy); Controls.Add(done); Controls.Add(apply); Controls.Add(cancel);
            // Pressing Esc closes the dialog with Cancel, and AutoRegister stays false.
            CancelButton = cancel;
        }
    }
}
