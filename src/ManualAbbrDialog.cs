using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    // 자동 등록이 안 되는 복합기: 복합기 화면에 입력할 값을 보여 주고, [직접 등록 완료]는 '손으로 등록함'을 뜻한다.
    class ManualAbbrDialog : Form
    {
        public ManualAbbrDialog(string copier, string model, string name, string host, string share, string user, string pass)
        {
            Text = "복합기 주소록 직접 등록";
            Font = Theme.F(9.5f);
            BackColor = Color.White;
            ClientSize = new Size(500, 380);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;

            Controls.Add(Theme.MakeLabel("복합기 화면에서 아래 값으로 직접 등록해 주세요.", 20, 16, Theme.F(11f, FontStyle.Bold), Theme.Text));
            Controls.Add(Theme.MakeLabel("복합기: " + ((model ?? "").Length > 0 ? model + " " : "") + "(" + copier + ")", 20, 48, Theme.F(9f), Theme.Muted));
            Controls.Add(Theme.MakeLabel("주소록(수신처) → 새로 등록 → SMB(PC 폴더)를 고른 뒤 입력하세요.", 20, 70, Theme.F(9f), Theme.Muted));

            // The password itself is never shown, as in the FTP helper: it is the one typed on the SMB screen.
            TextBox info = new TextBox
            {
                Location = new Point(20, 100), Size = new Size(460, 200),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = "이름: " + name
                    + "\r\n호스트(PC): " + host
                    + "\r\n파일 경로(공유 이름): " + share
                    + "\r\n전체 경로: \\\\" + host + "\\" + share
                    + "\r\n사용자 ID: " + user
                    + "\r\n암호: " + (string.IsNullOrEmpty(pass) ? "(없음)" : "(스캔 폴더에 설정한 비밀번호)")
                    + "\r\n\r\n저장한 뒤 [직접 등록 완료]를 누르세요."
            };
            Controls.Add(info);

            Button copy = Theme.Secondary("입력값 복사", 20, 320, 110, 36);
            // A clipboard held by another program is not worth closing the dialog over.
            copy.Click += delegate { try { Clipboard.SetText(info.Text); } catch (Exception) { } };
            Button done = Theme.Primary("직접 등록 완료", 256, 320, 118, 36);
            done.DialogResult = DialogResult.OK;
            Button cancel = Theme.Secondary("닫기", 384, 320, 96, 36);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(copy); Controls.Add(done); Controls.Add(cancel);
            CancelButton = cancel;
            // Focus on the button, so the values are not shown all selected.
            ActiveControl = done;
        }
    }
}
