using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>캐논 GX7000 도구 (Quick Utility Toolbox) — 설치 위치 확인, 받아서 설치하고 여는 작은 창.</summary>
    static class CanonToolbox
    {
        /// <summary>The toolbox exe where Canon's installer puts it (CanonQutConnection drives it), or null.</summary>
        public static string FindInstalled()
        {
            // GetFolderPath can return an empty string for a folder the system lacks, and that
            // root is skipped. ProgramFilesX86 is searched before ProgramFiles.
            foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string dir = Environment.GetFolderPath(root);
                if (dir.Length == 0) continue;
                string exe = Path.Combine(dir, "Canon", "Quick Utility Toolbox", "cnqtbapp.exe");
                if (File.Exists(exe)) return exe;
            }
            return null;
        }

        /// <summary>
        /// Downloads tools/canon_toolbox.zip from the driver server, runs its installer, opens the tool
        /// and shows what to type in its folder settings. The password is never shown.
        /// </summary>
        public static void Show(IWin32Window owner, string pcIp, string share, string user, string pass, Action<string> log)
        {
            using (Form form = new Form())
            {
                form.Text = "캐논 GX7000 도구 설치";
                form.ClientSize = new Size(470, 330);
                form.Font = Theme.F(9.5f);
                form.BackColor = Theme.Card;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = form.MinimizeBox = false;

                Label note = Theme.MakeLabel("캐논 Quick Utility Toolbox 를 받아 설치한 뒤 엽니다.\r\n도구에서 복합기를 고르고 [대상 폴더 설정]에 아래 값을 입력하세요.", 22, 18, Theme.F(9.5f), Theme.Muted);
                note.AutoSize = false; note.Size = new Size(426, 44);
                form.Controls.Add(note);
                // The user name is qualified with this PC's name, which is the form the folder
                // settings need for a local account. The password itself is never put on screen.
                Label values = Theme.MakeLabel("받을 PC: " + pcIp + "\r\n폴더 경로: \\\\" + pcIp + "\\" + share + "\r\n사용자 이름: " + Environment.MachineName + "\\" + user +
                    "\r\n암호: 스캔 계정의 암호\r\nPIN: 비워 두기", 22, 70, Theme.F(10f, FontStyle.Bold), Theme.Text);
                values.AutoSize = false; values.Size = new Size(426, 110);
                form.Controls.Add(values);
                Label status = Theme.MakeLabel("", 22, 186, Theme.F(9f), Theme.Brand);
                status.AutoSize = false; status.Size = new Size(426, 60);
                form.Controls.Add(status);
                Button install = Theme.Primary("받아서 설치 · 열기", 22, 262, 260, 40);
                Button close = Theme.Secondary("닫기", 296, 262, 150, 40);
                close.Click += delegate { form.Close(); };
                form.Controls.Add(install);
                form.Controls.Add(close);

                install.Click += delegate
                {
                    install.Enabled = false;
                    status.ForeColor = Theme.Brand;
                    status.Text = "캐논 도구를 받는 중...";
                    // The download and the wait for the installer run off the UI thread so the
                    // dialog stays responsive. Every UI change goes back through BeginInvoke. As a
                    // background thread it does not keep the program alive.
                    new Thread(delegate ()
                    {
                        string done = null, err = null;
                        try { done = Install(text => form.BeginInvoke((MethodInvoker)delegate { status.Text = text; }), log); }
                        catch (Exception ex) { err = ex.Message; }
                        try
                        {
                            form.BeginInvoke((MethodInvoker)delegate
                            {
                                status.ForeColor = err == null ? Theme.Ok : Theme.Bad;
                                status.Text = err ?? done;
                                // The button comes back only after an error, so the user can
                                // retry. After success it stays disabled.
                                install.Enabled = err != null;
                            });
                        }
                        catch (InvalidOperationException) { }
                    }) { IsBackground = true }.Start();
                };
                form.ShowDialog(owner);
            }
        }

        // Download, extract, install (waiting for the installer), then open the installed tool.
        static string Install(Action<string> report, Action<string> log)
        {
            string setup = Downloader.Tool("canon_toolbox", "캐논 도구");
            report("캐논 도구 설치 프로그램이 끝날 때까지 기다리는 중...\r\n설치 창의 안내에 따라 설치를 마쳐 주세요.");
            log("캐논 GX7000 도구 설치 실행: " + Path.GetFileName(setup));
            try
            {
                // With UseShellExecute, Process.Start can return null when no new process is
                // started, and then there is nothing to wait for.
                using (Process p = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setup) }))
                    if (p != null) p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception we)
            { throw new Exception(we.NativeErrorCode == 1223 ? "설치를 취소했어요." : "캐논 도구 설치 프로그램을 실행하지 못했어요. (" + we.Message + ")"); }
            string tool = FindInstalled();
            if (tool == null) throw new Exception("캐논 도구 설치를 확인하지 못했어요. 설치를 마친 뒤 다시 눌러 주세요.");
            // Only the Process object is disposed. The tool itself stays open for the user.
            Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(tool) }).Dispose();
            log("캐논 GX7000 도구 설치 완료 · 실행: " + tool);
            return "캐논 도구를 설치하고 열었어요. 위 값으로 대상 폴더를 등록하세요.\r\n다음부터는 [복합기 주소록에 등록]으로 자동 등록할 수 있어요.";
        }
    }
}
