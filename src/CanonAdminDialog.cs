/*
 * Builds a fixed-size modal form that asks for an administrator account and password before a
 * Canon printer task. The mf flag switches the labels, the default values and the OK button text
 * between MF remote-UI registration and an SMB compatibility check. Callers read Account and
 * Password after the form closes with OK, and the values exist only in the two text boxes. The OK
 * button validates the account before it closes the form, and Cancel closes it with
 * DialogResult.Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>캐논 관리자 로그인 창 — 계정/비밀번호는 메모리에만 보관되고 저장되지 않아요.</summary>
    internal sealed class CanonAdminDialog : Form
    {
        private readonly TextBox account;
        private readonly TextBox password;
        /// <summary>
        /// Account is trimmed, so the OK check and callers see the value without surrounding
        /// spaces. Password is returned exactly as typed, because spaces may belong to it.
        /// </summary>
        public string Account { get { return account.Text.Trim(); } }
        public string Password { get { return password.Text; } }

        /// <summary>
        /// The one-argument form is SMB mode, with mf set to false.
        /// </summary>
        public CanonAdminDialog(string model) : this(model, false) { }
        public CanonAdminDialog(string model, bool mf)
        {
            Text = mf ? "캐논 MF 관리자 로그인" : "캐논 SMB 관리자 로그인";
            ClientSize = new Size(440, 300);
            Font = Theme.F(9.5f);
            BackColor = Theme.Card;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            // In SMB mode the note begins with CanonAddressBook.ModelCode(model) instead of the
            // raw model string. Turning off AutoSize below gives the three-line text a fixed
            // 396×70 box.
            var note = Theme.MakeLabel((mf
                ? model + " · 리모트 UI 즐겨찾기(01~19) SMB 등록\r\n시스템 관리자 ID/PIN 으로 로그인합니다. (기본값 7000000)"
                : CanonAddressBook.ModelCode(model) + " · 호환 확인 대상\r\n관리자 로그인 후 주소록 양식을 확인합니다.")
                + "\r\n입력한 비밀번호는 파일이나 설정에 저장하지 않습니다.", 22, 20, Theme.F(9.5f), Theme.Muted);
            note.AutoSize = false;
            note.Size = new Size(396, 70);
            Controls.Add(note);

            Controls.Add(Theme.MakeLabel(mf ? "시스템 관리자 ID" : "관리자 아이디", 22, 111, Theme.F(9.5f), Theme.Text));
            account = new TextBox { Location = new Point(152, 108), Width = 266, Text = mf ? CanonMfSmb.DefaultAdminId : "Administrator" };
            Controls.Add(account);
            Controls.Add(Theme.MakeLabel(mf ? "시스템 관리자 PIN" : "관리자 비밀번호", 22, 156, Theme.F(9.5f), Theme.Text));
            password = new TextBox { Location = new Point(152, 153), Width = 266, UseSystemPasswordChar = true, Text = mf ? CanonMfSmb.DefaultAdminPin : "" };
            Controls.Add(password);
            var side = Theme.MakeLabel("SMB 공유폴더 계정의 비밀번호와는 별개입니다.", 22, 200, Theme.F(9f), Theme.Muted);
            Controls.Add(side);

            var ok = Theme.Primary(mf ? "로그인 후 등록" : "양식 확인 후 진행", 22, 245, 250, 36);
            ok.Click += delegate {
                // The check runs on the trimmed value, so "admin\r\n" passes as "admin" while
                // "ad\nmin" is rejected. Returning without setting DialogResult keeps the form
                // open.
                if (Account.Length == 0 || Account.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                { MessageBox.Show(this, "관리자 아이디를 입력하세요."); return; }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            var cancel = Theme.Secondary("취소", 284, 245, 134, 36);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            // Enter runs the same validating click handler, and Esc maps to Cancel.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
