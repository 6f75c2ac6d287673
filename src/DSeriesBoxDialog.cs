/*
 * Modal form that collects a name and a password, entered twice, for a shared scan box on the
 * copier. The OK handler checks that both password entries match and runs
 * CopierAbbr.ValidateDSeriesBox. Only when both pass does it set DialogResult.OK, which closes the
 * form. Callers read BoxName and Password after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    internal sealed class DSeriesBoxDialog : Form
    {
        private readonly TextBox name, pass, pass2;
        /// <summary>
        /// Surrounding spaces are trimmed from the name, while Password is returned exactly as
        /// typed.
        /// </summary>
        public string BoxName { get { return name.Text.Trim(); } }
        public string Password { get { return pass.Text; } }

        public DSeriesBoxDialog()
        {
            Text = "신도리코 D 시리즈 박스 만들기";
            ClientSize = new Size(440, 284);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Theme.Card;
            Font = Theme.F(9.5f);
            Controls.Add(Theme.MakeLabel("복합기에 스캔 저장용 공유 박스를 만듭니다.", 20, 18, Theme.F(12f, FontStyle.Bold), Theme.Text));
            Controls.Add(Theme.MakeLabel("박스 번호는 빈 번호를 자동으로 씁니다. 문서는 1일 보관(기본값)이에요.", 20, 50, Theme.F(9f), Theme.Muted));
            name = Row("박스 이름", 88, "");
            name.MaxLength = 20;
            pass = Row("박스 암호", 124, "");
            pass.UseSystemPasswordChar = true;
            pass.MaxLength = 64;
            pass2 = Row("암호 재입력", 160, "");
            pass2.UseSystemPasswordChar = true;
            pass2.MaxLength = 64;
            Controls.Add(Theme.MakeLabel("암호를 비워 두면 누구나 열 수 있는 박스가 돼요.", 124, 190, Theme.F(8.5f), Theme.Muted));
            var ok = Theme.Primary("만들기", 214, 233, 96, 36);
            ok.Click += (a, b) =>
            {
                // A mismatch, or an ArgumentException from validation, shows a message and leaves
                // the dialog open for correction.
                if (pass.Text != pass2.Text) { MessageBox.Show(this, "박스 암호가 서로 달라요."); return; }
                try
                {
                    CopierAbbr.ValidateDSeriesBox(BoxName, Password);
                }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message); return; }
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            var cancel = Theme.Secondary("취소", 320, 233, 96, 36);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            // Enter runs the OK checks and Escape cancels without them.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Adds a label at x=20, nudged 4 pixels down to line up with the text box placed at x=124
        /// on the same row.
        /// </summary>
        private TextBox Row(string label, int y, string value)
        {
            Controls.Add(Theme.MakeLabel(label, 20, y + 4, Theme.F(9.5f), Theme.Text));
            var box = new TextBox { Location = new Point(124, y), Width = 292, Text = value };
            Controls.Add(box);
            return box;
        }
    }
}
