/*
 * Builds a two-card setup screen: the left card collects the scan folder, share name, account,
 * password and options, and the right card shows three step rows (folder, address book, test) with
 * their buttons. Run validates the inputs, confirms the account password, then calls Setup on a
 * background thread; Setup creates the share and records the applied values in
 * _pathIn/_share/_user/_pass. RegisterAgain and RunTest compare the current inputs with those
 * applied values through Changed. RegisterAgain re-runs Setup first when they differ, while
 * RunTest stops until they are applied. Worker threads touch controls only through _shell.UI, and
 * SetBusy locks the inputs for the whole of each long operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>복합기 → 이 PC 공유 폴더 (SMB) 스캔 설정.</summary>
    class SmbScanPanel : ScanPanelBase
    {
        readonly TextBox txtPath, txtShare, txtUser, txtPass;
        readonly CheckBox chkShortcut, chkLegacy, chkCanonToolbox;
        readonly Button btnRun, btnAbbr, btnTest;
        readonly Button btnDiag;
        bool _busy;
        /// <summary>
        /// As used here, Set takes a state and a text: 0 for waiting or instructions, 1 for in
        /// progress, 2 for done, 3 for failed, and 4 for a previous registration record that has
        /// not been checked.
        /// </summary>
        readonly StepRow stepFolder, stepAbbr, stepTest;
        // 이 PC에 적용된 현재 설정값(변경 감지 기준 — Native.SharePath 표시값과 섞이지 않게 따로 둔다)
        string _share, _user, _pass;
        /// <summary>
        /// The applied folder is the path returned by ScanShare, not the raw input, and it stays
        /// null until the first successful Setup, just like _share.
        /// </summary>
        string _pathIn;

        public SmbScanPanel(MainForm shell) : base(shell)
        {
            // 왼쪽: 설정 입력
            Panel left = Theme.CardPanel(20, 4, 440, 466);
            Controls.Add(left);
            // 오른쪽: 진행 상태 확인
            Panel right = Theme.CardPanel(476, 4, 504, 466);
            Controls.Add(right);

            left.Controls.Add(L("SMB 스캔 · 복합기 → 이 PC 공유 폴더", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));
            left.Controls.Add(L("스캔 전용 계정과 공유 폴더를 만들고\r\n방화벽까지 한 번에 설정합니다.", 20, 50, Theme.F(9.5f), Theme.Muted));

            txtPath = Row(left, "저장 폴더", 104, @"C:\Scan");
            txtPath.Width = 230;
            Button browse = Theme.Secondary("찾기", 362, 99, 60, 28);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    // The dialog opens at the current text, and only an OK result replaces it, so
                    // cancelling keeps the typed path.
                    dlg.SelectedPath = txtPath.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.SelectedPath;
                }
            };
            left.Controls.Add(browse);

            txtShare = Row(left, "공유 이름", 144, "scan");
            txtUser = Row(left, "스캔 계정", 184, "scan");
            txtPass = Row(left, "비밀번호", 224, "");
            txtPass.UseSystemPasswordChar = true;   // 화면에서 비밀번호를 * 로 가린다
            txtUser.ReadOnly = true;   // 아이디는 항상 scan 으로 고정
            // Every edit reaches OnInputChanged, which stays silent until a setup has been applied
            // and the values really differ.
            foreach (TextBox t in new TextBox[] { txtPath, txtShare, txtUser, txtPass })
                t.TextChanged += delegate { OnInputChanged(); };
            chkShortcut = Check(left, "바탕화면에 스캔폴더 바로가기", 268);
            chkLegacy = Check(left, "구형 복합기 수신 호환 (SMB 서명 요구 해제·재시작 필요)", 294);
            // Check creates boxes already ticked, so these two are cleared explicitly and only the
            // desktop shortcut starts checked.
            chkLegacy.Checked = false;
            chkCanonToolbox = Check(left, "캐논 GX7000 도구 함께 설치 (미설치 PC)", 320);
            chkCanonToolbox.Checked = false;
            btnRun = Theme.Primary("스캔 폴더 만들기", 20, 404, 400, 46);
            btnRun.Font = Theme.F(12f, FontStyle.Bold);
            btnRun.Click += delegate { Run(); };
            left.Controls.Add(btnRun);

            right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13f, FontStyle.Bold), Theme.Text));

            stepFolder = new StepRow("1", "스캔 폴더 만들기", 20, 58);
            stepAbbr = new StepRow("2", "복합기 주소록 등록", 20, 150);
            stepTest = new StepRow("3", "연결 테스트", 20, 242);
            // 연결 테스트 단계의 글상자는 실패 원인이 잘리지 않게 넓힌다
            stepTest.DetailHeight = 120;
            foreach (StepRow s in new StepRow[] { stepFolder, stepAbbr, stepTest }) s.AddTo(right);
            stepFolder.Set(0, "왼쪽에서 [스캔 폴더 만들기]를 눌러 주세요.");
            stepAbbr.Set(0, "폴더를 만든 뒤 진행할 수 있어요.");
            stepTest.Set(0, "주소록 등록 후 복합기 연결까지 확인해요.");

            btnAbbr = Theme.Secondary("복합기 주소록에 등록", 20, 404, 226, 46);
            btnAbbr.Font = Theme.F(10.5f, FontStyle.Bold);
            btnAbbr.Enabled = true;   // 시작 시 바로 진행 가능
            btnAbbr.Click += delegate { RegisterAgain(); };
            right.Controls.Add(btnAbbr);
            btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
            btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
            // Stays disabled until SetBusy(false) runs after a successful Setup, because SetBusy
            // enables it only once _share is non-null.
            btnTest.Enabled = false;
            btnTest.Click += delegate { RunTest(); };
            right.Controls.Add(btnTest);

            // Sits just above the register and test buttons and stays hidden until
            // OfferDiagnostics receives a non-empty copier.
            btnDiag = Theme.Secondary("진단 정보 보내기", 20, 352, 464, 40);
            btnDiag.Visible = false;
            btnDiag.Click += delegate { SendDiagnostics(); };
            right.Controls.Add(btnDiag);
        }

        // 진단 보내기 버튼: 진단할 복합기가 있을 때만(등록 실패·연결 확인 실패) 보인다.
        string _diagCopier = "", _diagFeature = "", _diagError = "", _testCopier = "";

        /// <summary>
        /// Stores the context that SendDiagnostics will read later. A null or empty copier hides
        /// the button, and the test row's text box shrinks to 72 only while the button is shown.
        /// The feature text is stored as given, without the null check applied to the other two
        /// values.
        /// </summary>
        void OfferDiagnostics(string copier, string feature, string error)
        {
            _diagCopier = copier ?? "";
            _diagFeature = feature;
            _diagError = error ?? "";
            btnDiag.Visible = _diagCopier.Length > 0;
            // 버튼이 보이면 연결 테스트 글상자를 줄여 버튼 자리를 비운다
            stepTest.DetailHeight = btnDiag.Visible ? 72 : 120;
            // Keeps the button drawn above the test row's text box wherever the two overlap.
            btnDiag.BringToFront();
        }

        void SendDiagnostics()
        {
            // Copies the stored context before the thread starts, so a later OfferDiagnostics call
            // cannot change what this run collects.
            string copier = _diagCopier, feature = _diagFeature, error = _diagError;
            bool canSend = DiagnosticReport.CanUpload;
            string ask = "복합기(" + copier + ") 진단 정보를 모아요.\r\n\r\n" +
                "· 담는 것: 복합기 모델·펌웨어, 웹 화면 구조, 오류 내용, 프로그램 기록\r\n" +
                "· 복합기에는 읽기만 하고 아무것도 저장하지 않아요.\r\n" +
                "· 암호·이메일·주소록의 이름·PC·경로 값은 가리고 담아요.\r\n" +
                "· 바탕화면에 ZIP 파일로 저장해요." +
                (canSend
                    ? "\r\n\r\n[예] 가온테크로 보내기 + 바탕화면 저장" +
                      "\r\n[아니요] 바탕화면에만 저장"
                    : "\r\n\r\n이 버전은 자동 전송이 없어요. 저장된 파일을 고객센터로 보내 주세요.");
            // When upload is possible, Yes means upload and save and No means save only; otherwise
            // OK saves. Only Cancel aborts.
            DialogResult decision = MessageBox.Show(this, ask, "진단 정보 보내기",
                canSend ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            if (decision == DialogResult.Cancel) return;
            bool send = canSend && decision == DialogResult.Yes;

            SetBusy(true);
            // SetBusy does not touch btnDiag, so this button is disabled and relabelled
            // separately.
            btnDiag.Enabled = false;
            btnDiag.Text = "진단 정보 수집 중...";
            new Thread(delegate ()
            {
                string path = null, sent = null, fail = null;
                try
                {
                    // If Collect throws, path stays null and the user sees the collection failure.
                    // If only the upload throws, path is kept, and the saved file is reported
                    // along with the upload error.
                    path = DiagnosticReport.Collect(copier, feature, error,
                        _shell.Logger.FilePath, _shell.Logger.Write);
                    if (send)
                    {
                        // This runs on the worker thread, so the label change goes through
                        // _shell.UI.
                        _shell.UI(delegate () { btnDiag.Text = "가온테크로 보내는 중..."; });
                        try
                        {
                            sent = DiagnosticReport.Upload(path);
                            _shell.Logger.Write("진단 정보 전송 완료: " + sent);
                        }
                        catch (Exception ex)
                        {
                            fail = ex.Message;
                            _shell.Logger.Write("진단 정보 전송 실패: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    fail = ex.Message;
                    _shell.Logger.Write("진단 정보 수집 실패: " + ex.Message);
                }
                // There are three outcomes. With no path, a warning is shown. With an upload
                // result, a success message is shown. Otherwise the saved path is shown, prefixed
                // with the upload error and shown as a warning when the upload failed.
                _shell.UI(delegate
                {
                    btnDiag.Text = "진단 정보 보내기";
                    btnDiag.Enabled = true;
                    SetBusy(false);
                    if (path == null)
                    {
                        MessageBox.Show(this, "진단 정보를 모으지 못했어요.\r\n" + fail,
                            "진단 정보", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (sent != null)
                    {
                        MessageBox.Show(this,
                            "가온테크로 보냈어요.\r\n파일: " + sent + "\r\n\r\n" +
                            "바탕화면 사본: " + path + "\r\n" +
                            "고객센터 " + Settings.Phone + " 로 연락 주시면 확인해 드릴게요.",
                            "진단 정보", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    string how = (fail != null
                        ? "자동 전송은 실패했어요: " + fail + "\r\n\r\n"
                        : "") +
                        "진단 파일을 저장했어요.\r\n" + path + "\r\n\r\n" +
                        "이 파일을 고객센터(" + Settings.Phone + ")로 보내 주세요.";
                    MessageBox.Show(this, how, "진단 정보",
                        MessageBoxButtons.OK, fail != null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Creates an auto-sized, already ticked check box at x 126 on the card's background, at
        /// the given y position.
        /// </summary>
        CheckBox Check(Control parent, string text, int y)
        {
            CheckBox cb = new CheckBox();
            cb.Text = text; cb.Checked = true; cb.AutoSize = true; cb.BackColor = Theme.Card;
            cb.Location = new Point(126, y);
            parent.Controls.Add(cb);
            return cb;
        }

        // 이 복합기에 이 공유로 등록한 주소록 이름이 있으면 그 이름, 없으면 기본 이름.
        static string RegName(string copier, string share)
        {
            string saved = CopierAbbr.RegisteredName(copier, share);
            return saved.Length > 0 ? saved : CopierAbbr.DefaultName();
        }

        // 오류 메시지에서 빈 줄을 빼고 앞의 최대 3줄만 남긴다(글상자 높이에 맞춤).
        static string Brief(string msg)
        {
            // A null message becomes empty text. For example, "a\r\n\r\n b \nc\nd" gives
            // "a\r\nb\r\nc": the blank line is dropped, " b " is trimmed, and "d" falls after the
            // third kept line.
            string[] lines = (msg ?? "").Replace("\r\n", "\n").Split('\n');
            List<string> keep = new List<string>();
            foreach (string l in lines)
            {
                string one = l.Trim();
                if (one.Length == 0) continue;
                keep.Add(one);
                if (keep.Count == 3) break;
            }
            return string.Join("\r\n", keep.ToArray());
        }

        /// <summary>
        /// Every background operation calls this with true before starting and with false when it
        /// finishes, including on its failure branches.
        /// </summary>
        void SetBusy(bool busy)
        {
            _busy = busy;
            SetWorking(busy);
            foreach (TextBox t in new TextBox[] { txtPath, txtShare, txtUser, txtPass })
                t.Enabled = !busy;
            btnRun.Enabled = !busy;
            // 주소록 등록·연결 테스트는 입력값이 바뀌어도 계속 누를 수 있어야 한다.
            btnAbbr.Enabled = !busy;
            // The test also needs an applied share, because RunTest compares the inputs against
            // the _share/_pathIn values recorded by Setup.
            btnTest.Enabled = !busy && _share != null;
            // chkShortcut and chkLegacy are left enabled, and their values are read only when an
            // operation starts.
            chkCanonToolbox.Enabled = !busy;
        }

        // 입력 칸의 지금 값이 이 PC에 적용된 설정값(_pathIn/_share/_user/_pass)과 다른가.
        // 아직 한 번도 적용하지 않았으면 바뀐 것으로 본다.
        bool Changed()
        {
            // The path is normalised the same way ReadInputs does, so "C:\Scan\" typed again
            // matches an applied "C:\Scan". The password is compared untrimmed, so an added space
            // counts as a change.
            return _share == null
                || txtPath.Text.Trim().TrimEnd('\\') != _pathIn
                || txtShare.Text.Trim() != _share
                || txtUser.Text.Trim() != _user
                || txtPass.Text != _pass;
        }

        // 입력 칸을 고쳐 값이 실제로 달라졌을 때만 다시 적용하라는 안내를 보여 준다.
        void OnInputChanged()
        {
            if (_share == null)
                return; // 스캔폴더 만들기를 아직 한 번도 적용하지 않았으면 안내를 굳이 낼 필요가 없다
            if (!Changed())
                return; // 값이 그대로면 아무 문구도 내지 않는다
            // Both the folder row and the test row go back to waiting, because a previous test
            // result no longer matches the inputs.
            stepFolder.Set(0, "입력값이 바뀌었어요.\r\n[스캔 폴더 만들기]로 경로·비밀번호를 적용해 주세요.");
            stepTest.Set(0, "설정값이 바뀌었어요. 적용 후 다시 스캔 수신을 확인해 주세요.");
        }

        // 저장 폴더·공유 이름·스캔 계정·비밀번호 칸을 다듬어서 읽는다. 잘못된 값이면 안내창을 띄우고 false.
        // promptShareChange가 false면 같은 이름의 공유가 다른 폴더를 가리켜도 묻지 않는다.
        bool ReadInputs(out string path, out string share, out string user, out string pass, bool promptShareChange = true)
        {
            // The same trimming is applied here as in Changed, so a value that passes validation
            // compares consistently afterwards.
            path = txtPath.Text.Trim().TrimEnd('\\'); share = txtShare.Text.Trim();
            user = txtUser.Text.Trim(); pass = txtPass.Text;
            try
            {
                // 저장 위치를 이 PC의 로컬 경로로 정리한다.
                path = LocalScanSettings.LocalPath(path);
                // A null result is taken to mean that no share with this name exists yet, in which
                // case no conflict prompt is shown.
                string currentShare = Native.SharePath(share);
                // The prompt appears only when the existing share points to a different folder.
                // Its default button is No, so pressing Enter keeps the current share.
                if (promptShareChange && currentShare != null && !LocalScanSettings.SamePath(path, currentShare))
                {
                    List<string> registered = CopierAbbr.RegisteredCopiers(share);
                    string impact = registered.Count > 0
                        ? "이 공유로 등록한 기록이 있는 복합기: " + string.Join(", ", registered.ToArray()) + "\r\n"
                        : "";
                    DialogResult overwrite = MessageBox.Show(this,
                        "이 PC에 '" + share + "' 공유가 이미 있고, 다른 폴더를 가리키고 있어요.\r\n\r\n" +
                        "이전 공유 경로: " + currentShare + "\r\n" +
                        "새 공유 경로: " + path + "\r\n\r\n" +
                        impact +
                        "변경하면 '" + share + "'으로 보내던 모든 복합기·프로그램의 스캔이 새 폴더로 들어갑니다.\r\n" +
                        "다른 직원이나 다른 프로그램이 쓰던 공유라면 [아니요]를 누르고 공유 이름을 바꿔 주세요. (예: " + share + "2)\r\n" +
                        "기존 파일은 이전 폴더에 그대로 남습니다.\r\n\r\n" +
                        "입력한 경로로 변경할까요?",
                        "공유 이름 충돌 확인",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    // Any answer except Yes moves focus to the share box with its text selected,
                    // so the user can type a new name.
                    if (overwrite != DialogResult.Yes)
                    {
                        txtShare.Focus();
                        txtShare.SelectAll();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "스캔 저장 위치");
                return false;
            }
            // After normalisation, a path of fewer than 3 characters such as "C:" is rejected, and
            // so is a password shorter than 4 characters.
            if (path.Length < 3 || pass.Length < 4)
            {
                MessageBox.Show(this, "저장 폴더를 확인하고, 비밀번호는 4자 이상으로 해 주세요.", "안내");
                return false;
            }
            // The share must be 1 to 40 characters from letters, digits, underscore, dot, dollar
            // and hyphen. For example, "scan2" passes, while "my scan" and Hangul names fail.
            if (!ValidUser(user) || !Regex.IsMatch(share, "^[A-Za-z0-9_.$-]{1,40}$"))
            {
                MessageBox.Show(this, "계정과 공유 이름은 영문/숫자로 입력해 주세요. (띄어쓰기 없이)", "안내");
                return false;
            }
            // The comparison with the signed-in Windows account ignores case, so "SCAN" is refused
            // when the signed-in user is "scan".
            if (user.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "지금 로그인한 계정과 다른 이름을 써 주세요. (예: scan)", "안내");
                return false;
            }
            return true;
        }

        // 이미 있는 계정의 비밀번호가 다르면 동의를 받은 뒤에만 바꾼다.
        bool ConfirmUser(string user, string pass)
        {
            int state = 0;
            // If the check throws, state stays 0, and the run continues as if no conflict had been
            // found.
            try { state = ScanCommon.CheckUser(user, pass); } catch { }
            if (state != 2) return true;   // 없거나 비밀번호가 맞음 → 바로 진행
            if (MessageBox.Show(this,
                    "이 PC에 이미 '" + user + "' 계정이 있는데 비밀번호가 입력한 것(" + pass + ")과 달라요.\r\n" +
                    "그대로 두면 복합기 스캔이 로그인 실패로 막혀요.\r\n\r\n" +
                    "'" + user + "' 계정 비밀번호를 " + pass + " 로 바꿀까요?\r\n" +
                    "(다른 복합기에 예전 비밀번호로 등록돼 있다면 그 복합기도 다시 등록해야 해요)",
                    "스캔 계정 비밀번호", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The reset is attempted only after the user agrees. If it fails, the folder step
                // is marked failed and the caller stops.
                try { ScanCommon.ResetPassword(user, pass); _shell.Logger.Write("스캔 계정 비밀번호 변경: " + user); return true; }
                catch (Exception ex)
                {
                    stepFolder.Set(3, "스캔 계정 비밀번호를 바꾸지 못했어요: " + ex.Message);
                    return false;
                }
            }
            // Declining leaves the old password in place and stops, because continuing would leave
            // the copier unable to log in.
            stepFolder.Set(3, "'" + user + "' 계정의 기존 비밀번호를 입력하거나, 비밀번호 변경에 동의해 주세요.");
            return false;
        }

        // 스캔폴더 만들기 본체(화면 갱신 포함). 성공 여부를 돌려준다 — Run()과 '주소록 등록' 쪽 모두에서 쓴다.
        bool Setup(string path, string share, string user, string pass, bool shortcut, bool legacy)
        {
            // This is called from worker threads, so every step-row update goes through _shell.UI.
            _shell.UI(delegate { stepFolder.Set(1, "설정 중입니다..."); });
            ScanShareResult r = null;
            string err = null;
            try
            {
                r = ScanShare.Run(path, share, user, pass, shortcut, legacy, _shell.Logger.Write);
                _shell.Logger.Write("스캔폴더 설정 완료 (" + r.Path + ", 공유 " + share + ", 계정 " + user + ")");
                foreach (string n in r.Notes) _shell.Logger.Write("  참고: " + n);
            }
            catch (Exception ex) { err = ex.Message; _shell.Logger.Write("스캔폴더 설정 실패: " + ex.Message); }
            // The registration-record lookup runs on the worker before marshalling, and only after
            // a successful setup.
            List<string> copiers = r != null ? CopierAbbr.RegisteredCopiers(share) : new List<string>();
            _shell.UI(delegate
            {
                if (r != null)
                {
                    // The applied values are set before txtPath is rewritten. That way the
                    // TextChanged this triggers finds no difference and shows no "changed" notice.
                    _pathIn = r.Path; _share = share; _user = user; _pass = pass;
                    txtPath.Text = r.Path;
                    stepFolder.Set(2, "현재 PC : " + Environment.MachineName + "\r\n저장 폴더 : " + r.Path);
                    // A stored record for this share gives state 4, because the copier's actual
                    // address book has not been read.
                    if (copiers.Count > 0)
                        stepAbbr.Set(4, "이전 등록 기록 있음\r\n현재 복합기 주소록은 아직 확인하지 않았어요.");
                    else
                        stepAbbr.Set(0, "[복합기 주소록에 등록]을 눌러 주세요.");
                    stepTest.Set(0, "[연결 테스트]로 스캔이 되는지 확인할 수 있어요.");
                }
                else
                {
                    // Only the first three non-blank lines of the error are shown, so the support
                    // number still fits in the box.
                    stepFolder.Set(3, Brief(err) + "\r\n계속 안 되면 고객센터 " + Settings.Phone);
                }
            });
            // The step rows may still be updating on the UI thread when this returns, since
            // _shell.UI is only given the work here.
            return r != null;
        }

        void Run()
        {
            string path, share, user, pass;
            // Validation and the password prompt run on the UI thread before any background work.
            // A false from either leaves nothing changed.
            if (!ReadInputs(out path, out share, out user, out pass)) return;
            if (!ConfirmUser(user, pass)) return;
            // The check box values are captured here so the worker never reads controls directly.
            bool shortcut = chkShortcut.Checked, legacy = chkLegacy.Checked;
            bool canonToolbox = chkCanonToolbox.Checked;
            SetBusy(true);
            new Thread(delegate ()
            {
                bool ok = Setup(path, share, user, pass, shortcut, legacy);
                _shell.UI(delegate
                {
                    try
                    {
                        // 캐논 도구가 아직 없으면 설치 창을 띄운다
                        if (ok && canonToolbox && CanonToolbox.FindInstalled() == null)
                        {
                            stepAbbr.Set(0, "캐논 도구 설치 후 [복합기 주소록에 등록]으로 자동 등록해 주세요.");
                            CanonToolbox.Show(this, FirstIp(), share, user, "", _shell.Logger.Write);
                        }
                    }
                    finally { SetBusy(false); }
                });
            }) { IsBackground = true }.Start();
        }

        // 입력이 적용된 값과 같으면 적용된 값을 그대로 쓰고, 바뀌었으면 입력을 다시 읽고 계정을 확인한다.
        bool PrepareAuto(out bool need, out string path, out string share, out string user, out string pass)
        {
            // need tells RegisterAgain whether it must run Setup. When nothing changed, the
            // applied values are reused without re-validation or a share-conflict prompt.
            need = Changed();
            if (!need)
            {
                path = _pathIn; share = _share; user = _user; pass = _pass;
                return true;
            }
            if (!ReadInputs(out path, out share, out user, out pass)) return false;
            if (!ConfirmUser(user, pass)) return false;
            return true;
        }

        // 복합기를 골라 주소록에 이 PC 공유 폴더를 등록한다. 입력이 바뀌었으면 스캔 폴더부터 다시 설정한다.
        void RegisterAgain()
        {
            bool need;
            string path, share, user, pass;
            if (!PrepareAuto(out need, out path, out share, out user, out pass)) return;
            List<string> regs = CopierAbbr.RegisteredCopiers(share);
            string copier, name, pickedModel, host, english;
            bool auto, favorite;
            // The picker preselects the first copier recorded for this share, if any. All results
            // are copied out before the dialog is disposed.
            using (CopierPickDialog pick = new CopierPickDialog(share, false, regs.Count > 0 ? regs[0] : "",
                RegName("", share), user, pass))
            {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                copier = pick.CopierIp;
                name = pick.EntryName;
                auto = pick.IsAuto;
                pickedModel = pick.Model;
                host = pick.SelectedHost;
                english = pick.EnglishName;
                favorite = pick.Favorite;
            }

            string canonAdminUser = "Administrator";
            string canonAdminPassword = null;
            // For models supported by CanonGxAddressBook, the values are validated before any work
            // starts, and registration is always automatic.
            bool canonGx = CanonGxAddressBook.IsSupported(pickedModel);
            if (canonGx)
            {
                try { CanonGxSmb.Validate(copier, name, host, share, user, pass); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "캐논 GX7000 SMB");
                    return;
                }
                auto = true;
            }
            // Compatibility models need the web admin account and password, entered before
            // anything runs. Cancelling the dialog leaves everything untouched.
            bool canonCompatibility = auto && CanonAddressBook.IsCompatibility(pickedModel);
            if (canonCompatibility)
            {
                using (CanonAdminDialog admin = new CanonAdminDialog(pickedModel))
                {
                    if (admin.ShowDialog(this) != DialogResult.OK) return;
                    canonAdminUser = admin.Account;
                    canonAdminPassword = admin.Password;
                }
            }
            // The second dialog mode collects an admin ID and a PIN, used only by
            // CanonMfSmb.RegisterSmb.
            bool canonMf = auto && CanonMfSmb.IsSupported(pickedModel);
            string mfAdminId = null, mfAdminPin = null;
            if (canonMf)
            {
                using (CanonAdminDialog admin = new CanonAdminDialog(pickedModel, true))
                {
                    if (admin.ShowDialog(this) != DialogResult.OK) return;
                    mfAdminId = admin.Account;
                    mfAdminPin = admin.Password;
                }
            }

            // The last chance to cancel. It shows the exact destination path built from the chosen
            // host and the share.
            if (MessageBox.Show(this,
                    "현재 실행 PC: " + Environment.MachineName + "\r\n" +
                    "복합기: " + copier + "\r\n" +
                    "주소록 이름: " + name + "\r\n\r\n" +
                    "선택한 받을 PC: " + host + "\r\n" +
                    "스캔 목적지: \\\\" + host + "\\" + share + "\r\n" +
                    "저장 폴더: " + path +
                    (CanonAddressBook.IsSupported(pickedModel) ? "\r\n같은 이름의 SMB 수신인이 하나 있으면 위 설정으로 수정합니다." : "") +
                    "\r\n\r\n이 값으로 폴더 설정과 주소록 등록을 진행할까요?",
                    "스캔 받을 PC 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The extra question comes only when no new setup is pending and a record already
            // exists for this copier, host and share.
            if (!need && CopierAbbr.AlreadyRegistered(copier, host, share)
                && MessageBox.Show(this,
                    "이 PC는 이 복합기에 등록한 기록이 있어요.\r\n등록을 진행할까요? 캐논은 같은 이름의 SMB 항목이 하나 있으면 설정을 수정해요.",
                    "복합기 주소록", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The copier is remembered before registering, so RunTest targets it even when
            // registration fails.
            _testCopier = copier;
            bool shortcut = chkShortcut.Checked, legacy = chkLegacy.Checked;
            SetBusy(true);
            stepAbbr.Set(1, need ? "스캔 폴더를 먼저 설정하는 중..." : copier + " 복합기에 등록 중...");
            new Thread(delegate ()
            {
                // For compatibility models, the copier's web session is opened and checked before
                // the folder is touched. A model-code mismatch or a failed Prepare stops the whole
                // run.
                CanonAddressBook.Client client = null;
                if (canonCompatibility)
                {
                    try
                    {
                        client = CanonAddressBook.Connect(copier, canonAdminPassword, canonAdminUser);
                        if (CanonAddressBook.ModelCode(client.ModelName) != CanonAddressBook.ModelCode(pickedModel))
                            throw new InvalidOperationException("선택한 기종과 웹 화면의 기종이 달라 등록하지 않았어요.");
                        _shell.UI(delegate { stepAbbr.Set(1, "캐논 SMB 주소록 호환 양식 확인 중..."); });
                        CanonSmbCompatibility.Prepare(client, name, host, share, user);
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message;
                        // The admin password is masked if it appears in the error text before that
                        // text reaches the screen.
                        if (!string.IsNullOrEmpty(canonAdminPassword))
                            message = message.Replace(canonAdminPassword, "[관리자 암호 숨김]");
                        _shell.UI(delegate
                        {
                            stepAbbr.Set(3, "호환 확인 실패: " + message + "\r\n공유폴더 설정과 주소록 저장은 진행하지 않았어요.");
                            SetBusy(false);
                        });
                        return;
                    }
                    finally { canonAdminPassword = null; }
                }

                // Setup runs here only when the inputs changed. If it fails, registration is
                // skipped, and the folder row already shows the reason.
                if (need && !Setup(path, share, user, pass, shortcut, legacy))
                {
                    _shell.UI(delegate
                    {
                        stepAbbr.Set(3, "스캔 폴더 설정이 실패해서 등록하지 않았어요.");
                        SetBusy(false);
                    });
                    return;
                }

                // Manual registration shows the value dialog on the UI thread. The entry is
                // recorded as "manual" only when the dialog returns OK.
                if (!auto)
                {
                    _shell.UI(delegate
                    {
                        bool done;
                        using (ManualAbbrDialog dlg = new ManualAbbrDialog(copier, pickedModel, name, host, share, user, pass))
                            done = dlg.ShowDialog(this) == DialogResult.OK;
                        if (done)
                        {
                            CopierAbbr.Remember(copier, host, share, name, "manual");
                            _shell.Logger.Write("복합기 주소록 직접 등록 표시 (" + pickedModel + " " + copier + ", 이름 " + name + ", \\\\" + host + "\\" + share + ")");
                            stepAbbr.Set(2, (pickedModel.Length > 0 ? pickedModel + " " : "") + "(" + copier + ") 주소록에 [" + name + "] 직접 등록 완료");
                            stepTest.Set(0, "[연결 테스트]로 PC 쪽을 확인하고, 복합기에서 실제로 스캔해 보세요.");
                        }
                        else
                            stepAbbr.Set(0, "직접 등록을 마치지 않았어요. 다시 [복합기 주소록에 등록]을 눌러 주세요.");
                        SetBusy(false);
                    });
                    return;
                }

                _shell.UI(delegate { stepAbbr.Set(1, copier + " 복합기에 등록 중..."); });
                string model = null, err = null;
                try
                {
                    // The checks are independent ifs, so each matching vendor registrar assigns
                    // model in turn. The fallbacks below run only when none of them produced a
                    // model.
                    bool canon = CanonAddressBook.IsSupported(pickedModel);
                    bool kyocera = KyoceraAddressBook.IsSupported(pickedModel);
                    bool xerox = XeroxAddressBook.IsSupported(pickedModel);
                    if (canonGx)
                        model = CanonGxSmb.Register(copier, name, host, share, user, pass, _shell.Logger.Write);
                    if (xerox)
                        model = XeroxAddressBook.RegisterSmb(copier, name, host, share, user, pass, favorite, _shell.Logger.Write);
                    if (canonMf)
                    {
                        try { model = CanonMfSmb.RegisterSmb(copier, name, host, share, user, pass, mfAdminId, mfAdminPin, _shell.Logger.Write); }
                        finally { mfAdminPin = null; }
                    }
                    if (kyocera)
                        model = KyoceraAddressBook.RegisterSmb(copier, name, english, host, share, user, pass, _shell.Logger.Write,
                            pickedModel.IndexOf("MA3500cifx", StringComparison.OrdinalIgnoreCase) >= 0);
                    // When the model is unknown, the code tries the CanonAddressBook web session
                    // as Administrator without a password. A NotSupportedException is ignored so
                    // the generic path can run, and any other error reaches the outer catch.
                    if (pickedModel.Length == 0 && model == null)
                    {
                        // 기종을 모르면 캐논 웹 화면으로 한 번 시도해 본다
                        try
                        {
                            CanonAddressBook.Client probe = CanonAddressBook.Connect(copier, null, "Administrator");
                            model = CanonAddressBook.Register(probe, name, host, share, user, pass, _shell.Logger.Write, false);
                            canon = true;
                        }
                        catch (NotSupportedException) { }
                    }
                    // A CanonAddressBook model reuses the already verified compatibility session
                    // if there is one, or opens its own. Everything else goes through
                    // CopierAbbr.RegisterSmb.
                    if (model == null)
                        model = canon
                            ? (client != null
                                ? CanonAddressBook.Register(client, name, host, share, user, pass, _shell.Logger.Write, false)
                                : CanonAddressBook.RegisterSmb(copier, name, host, share, user, pass, _shell.Logger.Write, null))
                            : CopierAbbr.RegisterSmb(copier, name, host, share, user, pass, _shell.Logger.Write, favorite);
                    // The first true flag in this chain decides the stored tag. For example, a
                    // model matched only by KyoceraAddressBook is recorded as "kyocera", and one
                    // matched by no flag as "auto".
                    CopierAbbr.Remember(copier, host, share, name,
                        canonGx ? "canon-gx" : canonMf ? "canon-mf" : xerox ? "xerox" : kyocera ? "kyocera" : canon ? "canon" : "auto");
                    // IpWatchInstaller runs for a generic-path model that IsSindohDModel accepts,
                    // and for every KyoceraAddressBook model.
                    if (!canonGx && !canonMf && !xerox && !kyocera && !canon && CopierAbbr.IsSindohDModel(model))
                        IpWatchInstaller.Install(_shell.Logger.Write);
                    if (kyocera)
                        IpWatchInstaller.Install(_shell.Logger.Write);
                    _shell.Logger.Write("복합기 주소록 등록 (" + model + " " + copier + ", 이름 " + name + ", \\\\" + host + "\\" + share + ", 계정 " + user + ")");
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    _shell.Logger.Write("복합기 주소록 등록 실패: " + ex.Message);
                }

                _shell.UI(delegate
                {
                    // Errors are sorted by their message text. The CopierAbbr.OldModelMessage
                    // marker leads to a manual dialog plus the diagnostics offer, a "지원하지 않아요"
                    // message leads to a manual dialog only, and any other error gets a short
                    // message plus diagnostics.
                    if (err == null)
                    {
                        stepAbbr.Set(2, model + " (" + copier + ") 주소록에 [" + name + "] 등록 완료\r\n(\\\\" + host + "\\" + share + ", 계정 " + user + ")");
                        stepTest.Set(0, "[연결 테스트]를 눌러 확인해 주세요.");
                    }
                    else if (err.IndexOf(CopierAbbr.OldModelMessage, StringComparison.Ordinal) >= 0)
                    {
                        MessageBox.Show(this,
                            "이 복합기는 구형 장비라 자동 등록이 안 돼요.\r\n다음 창에 나오는 값으로 복합기 화면에서 직접 등록해 주세요.\r\n\r\n" +
                            "등록 후 오른쪽 [진단 정보 보내기]를 눌러 주시면 자동 등록을 준비할게요.",
                            "복합기 주소록", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        bool done;
                        using (ManualAbbrDialog dlg = new ManualAbbrDialog(copier, pickedModel, name, host, share, user, pass))
                            done = dlg.ShowDialog(this) == DialogResult.OK;
                        if (done)
                        {
                            CopierAbbr.Remember(copier, host, share, name, "manual");
                            _shell.Logger.Write("구형 장비 직접 등록 표시 (" + pickedModel + " " + copier + ", 이름 " + name + ", \\\\" + host + "\\" + share + ")");
                            stepAbbr.Set(2, "자동 등록 안 되는 구형 복합기 → (" + copier + ") 주소록에 [" + name + "] 직접 등록 완료");
                            stepTest.Set(0, "[연결 테스트]로 PC 쪽을 확인하고, 복합기에서 실제로 스캔해 보세요.");
                        }
                        else
                            stepAbbr.Set(3, "자동 등록이 안 되는 구형 복합기예요. 복합기 화면에서 직접 등록해 주세요.");
                        // Diagnostics are offered whether or not the manual entry was completed.
                        OfferDiagnostics(copier, "SMB 주소록 등록 (" + pickedModel + ")", err);
                    }
                    else if (err.IndexOf("지원하지 않아요", StringComparison.Ordinal) >= 0)
                    {
                        bool done;
                        using (ManualAbbrDialog dlg = new ManualAbbrDialog(copier, pickedModel, name, host, share, user, pass))
                            done = dlg.ShowDialog(this) == DialogResult.OK;
                        if (done)
                        {
                            CopierAbbr.Remember(copier, host, share, name, "manual");
                            stepAbbr.Set(2, "(" + copier + ") 주소록에 [" + name + "] 직접 등록 완료");
                            stepTest.Set(0, "[연결 테스트]로 PC 쪽을 확인하고, 복합기에서 실제로 스캔해 보세요.");
                        }
                        else
                            stepAbbr.Set(0, "직접 등록을 마치지 않았어요. 다시 [복합기 주소록에 등록]을 눌러 주세요.");
                    }
                    else
                    {
                        stepAbbr.Set(3, Brief(err));
                        OfferDiagnostics(copier, "SMB 주소록 등록 (" + pickedModel + ")", err);
                    }
                    // This single release covers every branch above, including the manual dialogs.
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }

        // 연결 테스트: 적용된 설정으로 이 PC 공유폴더와 고른 복합기의 연결을 점검한다.
        // 적용되지 않은 변경이 있으면 안내하고 점검을 멈춘다.
        void RunTest()
        {
            string path, share, user, pass;
            // Passing false skips the share-conflict prompt, but the other input checks still
            // apply.
            if (!ReadInputs(out path, out share, out user, out pass, false)) return;
            // The test always uses the applied setup, so unapplied edits stop it instead of being
            // tested.
            if (Changed()) { stepTest.Set(3, "입력값이 아직 적용되지 않았어요. [스캔 폴더 만들기]를 먼저 눌러 주세요."); return; }
            // The copier is chosen once and cached in _testCopier. If the picker returns an empty
            // address, only the PC side is checked.
            string testCopier = _testCopier;
            if (testCopier.Length == 0)
            {
                List<string> regs = CopierAbbr.RegisteredCopiers(share);
                using (CopierPickDialog pick = new CopierPickDialog(share, true, regs.Count > 0 ? regs[0] : "", "", user, pass))
                {
                    if (pick.ShowDialog(this) != DialogResult.OK) return;
                    testCopier = pick.CopierIp;
                }
                _testCopier = testCopier;
            }
            List<string> testCopiers = new List<string>();
            if (testCopier.Length > 0) testCopiers.Add(testCopier);
            SetBusy(true);
            stepTest.Set(1, testCopier.Length > 0
                ? testCopier + " 복합기와 이 PC를 점검하는 중..."
                : "이 PC 공유폴더를 점검하는 중...");
            new Thread(delegate ()
            {
                // With a copier, the PC address is the one CopierAbbr.PcIpFor picks for that
                // copier; otherwise FirstIp is used.
                string pcIp = testCopiers.Count > 0 ? CopierAbbr.PcIpFor(testCopiers[0]) : FirstIp();
                List<string> fails = new List<string>();
                int manualCount = 0;
                // A null result means the PC share check passed. Any other text is reported as a
                // failure with the PC address.
                string pcFail = ScanTest.PcCheck(pcIp, share, user, pass, path, _shell.Logger.Write);
                if (pcFail != null) fails.Add("PC(" + pcIp + ") : " + pcFail);
                foreach (string copier in testCopiers)
                {
                    string copierPcIp = CopierAbbr.PcIpFor(copier);
                    string regHost = CopierAbbr.RegisteredHost(copier, share);
                    // A recorded host that differs from both the current address and the machine
                    // name is reported as stale, but the copier checks still continue.
                    if (regHost.Length > 0 && regHost != copierPcIp
                        && !regHost.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        fails.Add("복합기(" + copier + ") 주소록에는 예전 PC IP(" + regHost + ")가 등록돼 있어요. 지금 IP는 " + copierPcIp + " 이에요. [복합기 주소록에 등록]을 다시 해 주세요.");
                    // Copiers that need a real scan skip the remote check and are counted as
                    // manual confirmations.
                    if (CopierAbbr.NeedsActualScan(copier, share))
                    {
                        manualCount++;
                        _shell.Logger.Write("  복합기(" + copier + "): 주소록·원격 스캔 연결 자동 확인 미지원. 실제 스캔 확인 필요.");
                        continue;
                    }
                    string storedHost;
                    string fail = CopierAbbr.SmbCheck(copier, copierPcIp, user, pass, _shell.Logger.Write, out storedHost);
                    // The ActualScanRequired result falls back to checking the stored entry on the
                    // copier, using the recorded host or the current address. Only a clean result
                    // there counts as a manual confirmation.
                    if (fail == CopierAbbr.ActualScanRequired)
                    {
                        string checkedHost = regHost.Length > 0 ? regHost : copierPcIp;
                        string storageFail = CopierAbbr.CheckStoredSmb(copier, checkedHost, share, user, _shell.Logger.Write);
                        if (storageFail != null) fails.Add("복합기(" + copier + ") : " + storageFail);
                        else manualCount++;
                    }
                    else if (fail != null) fails.Add("복합기(" + copier + ") → PC(" + copierPcIp + ") : " + Brief(fail).Replace("\r\n", " "));
                }
                // The log summary is either the joined failures, "PC OK, copier unconfirmed" when
                // manual confirmations remain, or plain OK.
                _shell.Logger.Write("스캔 연결 테스트 (PC " + pcIp + "): " + (fails.Count > 0 ? string.Join(" / ", fails.ToArray()) : (manualCount > 0 ? "PC 점검 정상, 복합기 확인 미완료" : "정상")));
                _shell.UI(delegate
                {
                    // Failures mark the step failed and offer diagnostics when there is a copier.
                    // Without failures, the success text depends on whether a copier was tested
                    // and whether it still needs a manual scan.
                    if (fails.Count > 0)
                    {
                        stepTest.Set(3, string.Join("\r\n", fails.ToArray()));
                        if (testCopiers.Count > 0) OfferDiagnostics(testCopiers[0], "SMB 연결 테스트", string.Join("\r\n", fails.ToArray()));
                    }
                    else if (testCopiers.Count > 0)
                    {
                        stepTest.Set(2, (manualCount > 0
                            ? "PC 공유폴더 점검 정상. 실제 수신은 스캔 파일로 확인해 주세요."
                            : "복합기 연결 및 PC 공유폴더 점검 정상.")
                            + "\r\n스캔 파일을 정상 수신했다면 추가 확인은 필요 없어요.");
                    }
                    else stepTest.Set(2, "이 PC(" + pcIp + ") 스캔 폴더 정상.\r\n복합기 주소록에 등록하면 복합기 연결도 확인해요.");
                    SetBusy(false);
                });
            }) { IsBackground = true }.Start();
        }
    }
}
