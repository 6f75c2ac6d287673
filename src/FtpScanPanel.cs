/*
 * A WinForms panel that sets up scanning from a copier to a folder on this PC over FTP. It works
 * in one of two modes, chosen by cboServer: it either sets up the MELTATRA FTP server or uses the
 * existing Kyocera utility. Run (or CheckExisting in Kyocera mode) applies the left-hand inputs on
 * a background thread, and on success stores them in _path, _user, _pass, _port, _root and _host
 * as the confirmed settings. Register and Test read only those confirmed fields, and Ready lets
 * them through only while the inputs still match, so Run must succeed before either is useful.
 * Long operations post their results back through _shell.UI and bracket the work with SetBusy,
 * whose _busy flag and disabled controls block a second start.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup {
  // FTP 스캔 패널: FTP 서버(MELTATRA 또는 기존 교세라) + 스캔 폴더 + 스캔 계정 + 복합기 주소록 + 테스트.
  internal class FtpScanPanel : ScanPanelBase {
    TextBox txtPath, txtUser, txtPass, txtPort, txtRoot;
    ComboBox cboServer;
    Label lblHint, lblServer;
    string _root = "/";
    CheckBox chkShortcut;
    Button btnRun, btnAbbr, btnTest, btnStart, btnStop, btnHistory;
    StepRow stepFolder, stepAbbr, stepTest;
    /// <summary>
    /// Null means nothing is confirmed. Changed treats null as a difference, so Ready fails and
    /// btnAbbr and btnTest stay disabled until Run or CheckExisting succeeds.
    /// </summary>
    string _path; // null=미설정
    /// <summary>
    /// These are the last confirmed values, which Register and Test use instead of the text boxes.
    /// On success _host is set to the first local IP, and a successful address book registration
    /// replaces it with the host chosen in the dialog.
    /// </summary>
    string _user, _pass, _host;
    int _port;
    /// <summary>
    /// This flag is written only through SetBusy. It is true while a background operation runs, and
    /// the click handlers that check it return early.
    /// </summary>
    bool _busy;
    readonly bool _compact;

    /// <summary>
    /// Index 1 is the existing Kyocera utility. Index 0 is the MELTATRA server.
    /// </summary>
    bool Existing { get { return cboServer.SelectedIndex == 1; } }

    public FtpScanPanel(MainForm shell) : this(shell, false) { }

    public FtpScanPanel(MainForm shell, bool compact) : base(shell) {
      _compact = compact;
      // The left card holds the inputs, and the right card holds the step rows and the address
      // book and test buttons.
      var panel = Theme.CardPanel(20, 4, 440, 466);
      var right = Theme.CardPanel(476, 4, 504, 466);
      Controls.Add(panel);
      // In compact mode the right card is never added, but its controls are still built because
      // SetBusy and the step updates reference them unconditionally.
      if (!compact) Controls.Add(right);
      if (compact) {
        BackColor = Color.White;
        panel.Location = Point.Empty;
      }
      panel.Controls.Add(L(compact ? "MELTATRA FTP Setting" : "FTP 스캔 · 복합기 → 이 PC 저장 폴더", 20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
      lblHint = L("MELTATRA 서버를 만들거나 기존 FTP 서버를 사용합니다.\r\n선택한 저장 폴더를 만들고 FTP 연결을 확인합니다.", 20, 50, Theme.F(9), Theme.Muted);
      panel.Controls.Add(lblHint);
      panel.Controls.Add(L("서버 방식", 20, 90, Theme.F(9.5f), Theme.Text));
      cboServer = new ComboBox { Location = new Point(126, 86), Width = 296, DropDownStyle = ComboBoxStyle.DropDownList };
      cboServer.Items.AddRange(new object[] { "MELTATRA FTP 서버 설정", "교세라 FTP 유틸리티" });
      cboServer.SelectedIndex = 0;
      panel.Controls.Add(cboServer);

      txtPath = Row(panel, "저장 폴더", 134, @"C:\Scan"); txtPath.Width = 230;
      var browse = Theme.Secondary("찾기", 362, 129, 60, 28);
      // The browse dialog starts at the current text, and the text is replaced only when the
      // dialog returns OK.
      browse.Click += delegate { if (_busy) return; using (var dlg = new FolderBrowserDialog()) { dlg.SelectedPath = txtPath.Text; if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.SelectedPath; } };
      panel.Controls.Add(browse);
      // The account is read-only in MELTATRA mode, where ApplyMode fixes it to "scan". Kyocera
      // mode makes it editable.
      txtUser = Row(panel, "스캔 계정", 174, "scan"); txtUser.ReadOnly = true; txtPass = Row(panel, "비밀번호", 214, "");
      txtPass.UseSystemPasswordChar = true;
      txtPort = Row(panel, "포트", 254, "21"); txtPort.Width = 80;
      panel.Controls.Add(L("FTP 경로", 220, 254, Theme.F(9), Theme.Text));
      txtRoot = new TextBox { Location = new Point(300, 250), Width = 120, Text = "/", ReadOnly = true };
      panel.Controls.Add(txtRoot);
      chkShortcut = new CheckBox { Text = "바탕화면에 스캔폴더 바로가기", Checked = true, AutoSize = true, BackColor = Theme.Card, Location = new Point(126, 284) };
      panel.Controls.Add(chkShortcut);

      lblServer = L("FTP 서버: 상태 확인 전", 20, 310, Theme.F(9.5f), Theme.Muted);
      lblServer.AutoSize = false; lblServer.Size = new Size(400, 32);
      panel.Controls.Add(lblServer);
      btnStart = Theme.Secondary("서버 시작", 20, 350, 124, 32); btnStop = Theme.Secondary("서버 중지", 158, 350, 124, 32); btnHistory = Theme.Secondary("수신 기록", 296, 350, 124, 32);
      panel.Controls.Add(btnStart); panel.Controls.Add(btnStop); panel.Controls.Add(btnHistory);
      btnStart.Click += delegate { ManageServer(true); };
      btnStop.Click += delegate { ManageServer(false); };
      btnHistory.Click += delegate { ShowHistory(); };
      // The profile is loaded first, then DetectExisting may switch the combo to index 1. That
      // switch fires SelectedIndexChanged, which clears _path and the password and may start the
      // Kyocera utility check.
      Load += delegate { if (_shell != null) { LoadServerProfile(); DetectExisting(); } };
      // In compact mode the right card is not a child control, so it would not be disposed with
      // the panel and is disposed here explicitly.
      Disposed += delegate { if (compact) right.Dispose(); };

      btnRun = Theme.Primary("스캔 폴더 만들기", 20, 404, 400, 46);
      btnRun.Font = Theme.F(12, FontStyle.Bold);
      btnRun.Click += delegate { Run(); }; panel.Controls.Add(btnRun);

      // 우측: 단계별
      right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
      stepFolder = new StepRow("1", "스캔 폴더 만들기", 20, 58);
      stepAbbr = new StepRow("2", "복합기 주소록 등록", 20, 150);
      stepTest = new StepRow("3", "연결 테스트", 20, 242);
      stepTest.DetailHeight = 120;
      foreach (var st in new[] { stepFolder, stepAbbr, stepTest }) st.AddTo(right);
      stepFolder.Set(0, "왼쪽에서 [스캔 폴더 만들기]를 눌러 주세요.");
      stepAbbr.Set(0, "폴더를 만든 뒤 FTP 주소록 등록을 진행해 주세요.");
      stepTest.Set(0, "FTP 로그인·파일 쓰기를 확인합니다.");

      // 우측: 보조 작업
      btnAbbr = Theme.Secondary("복합기 주소록에 등록", 20, 404, 226, 46);
      btnAbbr.Font = Theme.F(10.5f, FontStyle.Bold); btnAbbr.Enabled = false;
      btnAbbr.Click += delegate { Register(); }; right.Controls.Add(btnAbbr);
      btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
      btnTest.Font = Theme.F(10.5f, FontStyle.Bold); btnTest.Enabled = false;
      btnTest.Click += delegate { Test(); }; right.Controls.Add(btnTest);

      // Changing mode discards the confirmed settings and the password, so Register and Test need
      // a fresh Run. BeginInvoke defers the utility check until this event finishes, and it checks
      // the mode, busy flag and disposal again because any of them may have changed by then.
      cboServer.SelectedIndexChanged += delegate {
        _path = null;
        txtPass.Clear();
        ApplyMode();
        if (Existing && _shell != null) BeginInvoke(new Action(delegate { if (Existing && !_busy && !IsDisposed) EnsureKyoceraUtility(); }));
      };

      // 설정을 바꾸면 마지막으로 확정한 값 기준으로 버튼·확인 상태를 되돌린다.
      foreach (var tb in new[] { txtPath, txtUser, txtPass, txtPort, txtRoot }) tb.TextChanged += delegate {
        // With nothing confirmed there is no state to revert. SetBusy already keeps the follow-up
        // buttons disabled in that case.
        if (_path == null) return;
        // For example, after C:\Scan is confirmed, typing C:\Scan\ does not count as a change
        // because Changed trims the trailing backslash.
        if (Changed()) {
          stepFolder.Set(0, Existing ? "입력값이 바뀌었어요. [스캔 폴더 만들기]를 다시 진행해 주세요." : "입력값이 바뀌었어요. [스캔 폴더 만들기]로 적용해 주세요.");
          stepAbbr.Set(0, "설정 적용 후 FTP 주소록 값을 다시 확인해 주세요.");
          stepTest.Set(0, "설정값이 바뀌어 다시 확인이 필요해요.");
        }
        if (_compact && Changed()) lblServer.Text = Existing ? "입력값이 바뀌었어요. 기존 FTP 연결을 다시 확인해 주세요." : "입력값이 바뀌었어요. [스캔 폴더 만들기]로 적용해 주세요.";
        // Reapplying the current busy flag recomputes whether btnAbbr and btnTest are enabled
        // against the new input.
        SetBusy(_busy);
      };
    }

    void ApplyMode() {
      txtUser.ReadOnly = !Existing;
      txtRoot.ReadOnly = !Existing;
      chkShortcut.Enabled = !Existing;
      // Switching mode resets the shortcut option. It is turned on only in MELTATRA mode.
      chkShortcut.Checked = !Existing;
      // In Kyocera mode the user and root keep whatever was typed, since that server's own login
      // and path are entered by hand.
      if (!Existing) { txtUser.Text = "scan"; txtRoot.Text = "/"; }
      btnRun.Text = "스캔 폴더 만들기";
      btnStart.Text = Existing ? "교세라 설정" : "서버 시작";
      btnHistory.Text = Existing ? "저장 폴더 열기" : "수신 기록";
      stepFolder.Set(0, Existing ? "[스캔 폴더 만들기]로 폴더 생성 후 기존 FTP 연결을 확인하세요." : "[스캔 폴더 만들기]로 MELTATRA FTP를 설정하세요.");
      stepAbbr.Set(0, "연결 확인 후 FTP 주소록 입력 도우미를 사용할 수 있어요.");
      stepTest.Set(0, "로그인·시험 파일 업로드·실제 저장 위치를 확인합니다.");
      // SetBusy(false) re-enables the controls and, through its Existing check, leaves chkShortcut
      // and btnStop enabled only in MELTATRA mode.
      SetBusy(false);
      if (_shell != null) RefreshServerStatus();
    }

    // 기존 교세라 FTP가 21번 포트를 쓰고 있으면 기존 서버 방식을 선택해 둔다.
    void DetectExisting() {
      // Index 1 is selected only when the owner name reported for port 21 equals NsCatCom,
      // ignoring case. Any exception is ignored and MELTATRA mode stays selected.
      try { if (FtpExternal.PortOwner(21).Equals("NsCatCom", StringComparison.OrdinalIgnoreCase)) cboServer.SelectedIndex = 1; }
      catch { }
    }

    /// <summary>
    /// Returns true only when Kyocera settings are already found. Otherwise it starts an install on
    /// a background thread and returns false, so callers stop; after a successful install the
    /// completion calls OpenExistingSettings, which checks again. While busy it returns false
    /// without starting anything.
    /// </summary>
    bool EnsureKyoceraUtility() {
      if (FtpExternal.KyoceraSettings() != null) return true;
      if (_busy) return false;
      SetBusy(true);
      lblServer.Text = "교세라 유틸리티 설치 화면을 준비하고 있어요...";
      new Thread(delegate () {
        string error = null;
        try { KyoceraUtilityInstaller.Install(); }
        catch (Exception ex) { error = ex.Message; }
        // The panel can close during the install, so disposal is checked both before posting and
        // inside the UI callback.
        if (IsDisposed) return;
        _shell.UI(delegate {
          if (IsDisposed) return;
          SetBusy(false);
          if (error != null) {
            lblServer.Text = "교세라 유틸리티 설치 확인 필요";
            MessageBox.Show(this, error, "교세라 유틸리티 설치");
            return;
          }
          lblServer.Text = "교세라 유틸리티 설치 완료 · 저장 폴더를 등록해 주세요.";
          OpenExistingSettings();
        });
      }) { IsBackground = true }.Start();
      return false;
    }

    void OpenExistingSettings() {
      if (!EnsureKyoceraUtility()) return;
      MessageBox.Show(this, "교세라 설정 화면에서 저장 폴더와 수신 번호·계정·암호를 확인하거나 등록해 주세요.\r\nPNR에는 같은 실제 저장 폴더와 FTP 로그인 값·경로를 입력하세요.\r\nWindows 계정 scan과 교세라 유틸리티의 로그인은 별개일 수 있어요.", "기존 교세라 서버 사용");
      try { FtpExternal.OpenKyocera(); }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "교세라 설정"); }
    }

    void CheckExisting() {
      if (!EnsureKyoceraUtility()) return;
      string user = txtUser.Text.Trim(), pass = txtPass.Text;
      string path, root;
      int port;
      // LocalPath and FtpExternalPath report bad input by throwing, and their message is shown
      // before any work starts.
      try { path = LocalScanSettings.LocalPath(txtPath.Text.Trim()); root = FtpConnectionTest.FtpExternalPath(txtRoot.Text); }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "입력값 확인"); return; }
      // The port must be 1 to 65535 and the user non-empty. The password may be empty in this
      // mode.
      if (!int.TryParse(txtPort.Text, out port) || port < 1 || port > 65535 || user.Length == 0) { MessageBox.Show(this, "기존 FTP 서버의 사용자명과 포트를 입력하세요."); return; }
      var host = ScanPanelBase.FirstIp();
      SetBusy(true);
      lblServer.Text = "교세라 001 등록·수신 준비 중...";
      stepFolder.Set(1, "교세라 001 폴더 등록·수신 준비 중...");
      new Thread(delegate () {
        string error = null;
        bool registered = false;
        try {
          Directory.CreateDirectory(path);
          // When No.001 already points to another folder, the callback blocks this worker on the
          // UI thread through Invoke and asks the user. It returns true only for Yes, and the
          // default button is No.
          KyoceraFolderSetup.Configure(path, delegate (string current) {
            return (bool)Invoke(new Func<bool>(delegate {
              return MessageBox.Show(this, "이 PC의 교세라 No.001은 다른 폴더로 등록돼 있어요.\r\n기존: " + current + "\r\n변경: " + path + "\r\n\r\n기존 001로 스캔하던 저장 위치가 바뀝니다. 변경할까요?", "교세라 001 폴더 변경", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }));
          }, _shell.Logger.Write);
          // This flag lets the error text say whether the folder registration had already
          // completed before a later step threw.
          registered = true;
          FtpExternal.StartKyoceraReceiver();
          // Check returns null on success, and any message it returns counts as a failure of the
          // whole step.
          error = FtpConnectionTest.Check(host, port, path, user, pass, root);
          if (error != null) error = "교세라 No.001 폴더 등록은 완료했어요.\r\n" + error;
        }
        catch (Exception ex) { error = (registered ? "교세라 No.001 등록 완료. 수신 상태 확인 필요: " : "교세라 폴더 설정을 완료하지 못했어요: ") + ex.Message; }
        _shell.UI(delegate {
          if (IsDisposed) return;
          if (error == null) {
            // The confirmed fields are set before the text boxes are rewritten, so the TextChanged
            // handlers find no difference and do not reset the steps. The rewrite also normalizes
            // input, for example port "021" becomes "21" to match _port.
            _path = path; _user = user; _pass = pass; _port = port; _root = root; _host = host;
            txtPath.Text = path; txtPort.Text = port.ToString(); txtRoot.Text = root;
            stepFolder.Set(2, "교세라 No.001 등록·FTP 저장 위치 확인 정상");
          }
          else { _path = null; stepFolder.Set(3, error); }
          SetBusy(false);
          lblServer.Text = error == null ? "기존 FTP 로그인·저장 위치 정상" : "스캔 폴더 만들기 실패";
          if (_compact || error != null) MessageBox.Show(this, error ?? "기존 FTP 서버에 로그인하고 선택한 폴더에 파일을 저장하는 검사에 성공했어요.\r\n실제 복합기 스캔 수신은 별도로 확인해 주세요.", "스캔 폴더 만들기");
        });
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The profile holds no password, so loading it leaves _path null and the user must still apply
    /// the settings.
    /// </summary>
    void LoadServerProfile() {
      try {
        var p = FtpProfile.Load(FtpProfile.FileName);
        if (p != null) { txtPath.Text = p.Folder; txtPort.Text = p.Port.ToString(); txtUser.Text = p.User; stepFolder.Set(0, "이전 FTP 설정을 불러왔어요. 비밀번호 입력 후 적용해 주세요."); }
      } catch (Exception ex) { lblServer.Text = ex.Message; }
      RefreshServerStatus();
    }
    void RefreshServerStatus() {
      bool existing = Existing;
      // An unparsable port falls back to 21 for the status probe only.
      int port; if (!int.TryParse(txtPort.Text, out port)) port = 21;
      new Thread(delegate () {
        string s;
        try {
          // An empty owner name means nothing is listening on that port.
          if (existing) { var owner = FtpExternal.PortOwner(port); s = "기존 FTP 서버: " + (owner.Length == 0 ? "대기 포트 없음" : owner + " · " + port + "번"); }
          else s = FtpServerManager.Status();
        }
        catch (Exception ex) { s = ex.Message; }
        // The result is dropped if the mode changed, an operation started, or the panel closed
        // while the probe ran.
        _shell.UI(delegate { if (!IsDisposed && existing == Existing && !_busy) lblServer.Text = s; });
      }) { IsBackground = true }.Start();
    }
    void ManageServer(bool start) {
      if (_busy) return;
      // In Kyocera mode the start button opens the Kyocera settings and the stop button does
      // nothing. SetBusy also keeps btnStop disabled there.
      if (Existing) { if (start) OpenExistingSettings(); return; }
      SetBusy(true); lblServer.Text = start ? "FTP 서버 시작 중..." : "FTP 서버 중지 중..."; new Thread(delegate () {
        string error = null; try { if (start) FtpServerManager.Start(); else FtpServerManager.Stop(); }
        catch (Exception ex) { error = ex.Message; }
        _shell.UI(delegate { if (IsDisposed) return; SetBusy(false); if (error != null) MessageBox.Show(this, error, "FTP 서버"); RefreshServerStatus(); });
      }) { IsBackground = true }.Start();
    }
    void ShowHistory() {
      if (_busy) return;
      // Kyocera mode has no receive log here, so this button opens the save folder in the shell
      // instead, failing with a message if the folder does not exist.
      if (Existing) {
        try {
          var folder = LocalScanSettings.LocalPath(txtPath.Text);
          if (!Directory.Exists(folder)) throw new Exception("저장 폴더가 아직 없어요. 기존 서버에서 폴더를 등록해 주세요.");
          Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        return;
      }
      SetBusy(true);
      new Thread(delegate () {
        string text;
        try { text = FtpServerManager.History(); }
        catch (Exception ex) { text = ex.Message; }
        _shell.UI(delegate {
          if (IsDisposed) return;
          SetBusy(false);
          RefreshServerStatus();
          using (var dialog = new Form { Text = "FTP 파일 수신 기록 · 최근 7개 로그 / 최대 100건", ClientSize = new Size(720, 400), StartPosition = FormStartPosition.CenterParent, Font = Theme.F(9.5f) }) {
            dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text + "\r\n\r\n연결 테스트용 파일은 제외됩니다. 로그 기록은 지연될 수 있어요." });
            dialog.ShowDialog(this);
          }
        });
      }) { IsBackground = true }.Start();
    }

    // 마지막으로 확정(적용/테스트)한 설정과 지금 입력값이 다른지.
    bool Changed() {
      // Each confirmed value is compared with the trimmed input, except the password, which is
      // compared exactly. The path check ignores case.
      return _path == null || !txtPath.Text.Trim().TrimEnd('\\').Equals(_path, StringComparison.OrdinalIgnoreCase)
        || txtUser.Text.Trim() != _user || txtPass.Text != _pass || txtPort.Text.Trim() != _port.ToString()
        || txtRoot.Text.Trim() != _root;
    }

    void SetBusy(bool busy) {
      _busy = busy; SetWorking(busy); btnRun.Enabled = !busy; btnStart.Enabled = btnHistory.Enabled = !busy; btnStop.Enabled = !busy && !Existing;
      cboServer.Enabled = !busy; chkShortcut.Enabled = !busy && !Existing;
      // The follow-up buttons need both an idle panel and inputs that still match the confirmed
      // settings.
      btnAbbr.Enabled = btnTest.Enabled = !busy && !Changed();
      foreach (var tb in new[] { txtPath, txtUser, txtPass, txtPort, txtRoot }) tb.Enabled = !busy;
    }

    bool Ready() {
      // When this fails, the message goes to the test step row whether it was called from Register
      // or Test.
      if (_path != null && !Changed()) return true;
      stepTest.Set(3, Existing ? "[스캔 폴더 만들기]를 먼저 진행해 주세요." : "[스캔 폴더 만들기]로 현재 입력값을 먼저 적용해 주세요.");
      return false;
    }

    void Run() {
      if (Existing) { CheckExisting(); return; }
      string path;
      string user = txtUser.Text.Trim(), pass = txtPass.Text;
      try { path = LocalScanSettings.LocalPath(txtPath.Text.Trim()); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "저장 폴더"); return; }
      // The account must pass ValidUser, must differ from the current Windows user ignoring case,
      // and needs a password of at least four characters.
      if (!ValidUser(user) || user.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase) || pass.Length < 4) { MessageBox.Show(this, "스캔 계정과 4자 이상의 비밀번호를 확인해 주세요.", "안내"); return; }
      // Ports outside 1 to 65535 and the range 50000 to 50100 are rejected. For example, 21 passes
      // and 50050 is refused.
      int port; if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535 || (port >= 50000 && port <= 50100)) { MessageBox.Show(this, "FTP 포트 번호를 확인해 주세요. (보통 21)", "안내"); return; }
      try {
        // A result of 2 leads to a prompt about a differing password. Answering anything but Yes
        // returns before any change, and Yes resets the account password to the typed one.
        int existing = ScanCommon.CheckUser(user, pass);
        if (existing == 2 && MessageBox.Show(this, "기존 스캔 계정의 비밀번호와 달라요. 입력한 비밀번호로 변경할까요?\r\n기존 복합기 주소록의 비밀번호도 수정해야 합니다.", "스캔 계정", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (existing == 2) ScanCommon.ResetPassword(user, pass);
      } catch (Exception ex) { stepFolder.Set(3, "스캔 계정을 확인하지 못했어요: " + ex.Message); if (_compact) MessageBox.Show(this, ex.Message, "FTP 설정 오류"); return; }
      // The checkbox is read on the UI thread before the worker starts, since the worker must not
      // touch controls.
      var shortcut = chkShortcut.Checked;
      SetBusy(true); stepFolder.Set(1, "FTP 서버·폴더 설정 중입니다...");
      if (_compact) { lblServer.Text = "FTP 서버·폴더 설정 중입니다..."; btnRun.Text = "설정 중 · 잠시만 기다려 주세요"; }
      new Thread(delegate () {
        string error = null, notes = null;
        try {
          var result = FtpScan.Run(path, user, pass, port, shortcut, _shell.Logger.Write);
          // Notes from the setup are joined into one text and shown after success: in a compact
          // result box or in a separate notice otherwise.
          if (result.Notes.Count > 0) notes = string.Join("\r\n", result.Notes);
        }
        catch (Exception ex) { error = ex.Message; _shell.Logger.Write("FTP 설정 실패: " + error); }
        _shell.UI(delegate {
          if (IsDisposed) return;
          if (error == null) {
            // The root is always "/" in MELTATRA mode. The host is the first local IP, and the
            // address dialog may later replace it.
            _path = path; _user = user; _pass = pass; _port = port; _root = "/"; _host = ScanPanelBase.FirstIp();
            // As in CheckExisting, the confirmed fields are written first, so these assignments do
            // not trigger a reset.
            txtPath.Text = path; txtPort.Text = port.ToString();
            stepFolder.Set(2, "현재 PC: " + Environment.MachineName + "\r\n저장 폴더: " + path);
            stepAbbr.Set(0, "[복합기 주소록에 등록]에서 C3326·N500·M6630·MA3500 자동 등록 또는 웹 도우미를 선택하세요.");
            stepTest.Set(0, "[연결 테스트]로 FTP 로그인·파일 쓰기를 확인해 주세요.");
          }
          else stepFolder.Set(3, error);
          // The button caption changed for compact mode is restored after SetBusy re-enables it.
          SetBusy(false); btnRun.Text = "스캔 폴더 만들기";
          RefreshServerStatus();
          if (_compact) MessageBox.Show(this, error ?? "FTP 설정을 적용했어요.\r\n저장 폴더: " + path + (notes == null ? "" : "\r\n\r\n" + notes), error == null ? "MELTATRA FTP Setting" : "FTP 설정 오류", MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
          else if (notes != null) MessageBox.Show(this, notes, "FTP 설정 안내");
        });
      }) { IsBackground = true }.Start();
    }

    void Register() {
      if (!Ready()) return; // 확정/검증된 값으로만 등록
      using (var dlg = new FtpAddressDialog(_host, _port, _user, _pass, _root)) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var host = dlg.Host;
        // The manual path runs on the UI thread and only records the host and step after the
        // manual dialog returns OK. No copier is contacted here.
        if (!dlg.AutoRegister) { using (var manual = new FtpManualAddressDialog(host, _port, _user, _pass, _root)) { manual.SetDestination(dlg.CopierIp, dlg.EntryName); if (manual.ShowDialog(this) != DialogResult.OK) return; } _host = host; stepAbbr.Set(2, "사용자 확인: FTP 주소록 직접 등록 완료\r\n받을 PC: " + _host + ", 경로: " + _root); _shell.Logger.Write("FTP 주소록 직접 등록 완료 (사용자 확인), 받을 PC: " + _host); return; }
        // Dialog values are copied to locals because the dialog is disposed when the using block
        // ends, while the worker thread still runs.
        var copier = dlg.CopierIp; var name = dlg.EntryName; var english = dlg.EnglishName; var n500 = dlg.IsN500; var sindohD = dlg.IsSindohD; var xerox = dlg.IsXerox; var favorite = dlg.Favorite; var kyocera = dlg.IsKyocera; var ma3500 = dlg.IsMa3500;
        SetBusy(true); stepAbbr.Set(1, copier + " FTP 주소록 등록 중...");
        new Thread(delegate () {
          string result = null; string error = null;
          // The first matching flag decides the call, checked in the order Kyocera, N500, Sindoh D
          // series, Xerox, with Canon as the fallback.
          try { result = kyocera ? KyoceraAddressBook.RegisterFtp(copier, name, host, _port, _root, _user, _pass, _shell.Logger.Write, ma3500, english) : n500 ? CopierAbbr.RegisterN500Ftp(copier, name, host, _port, _root, _user, _pass, favorite, _shell.Logger.Write) : sindohD ? CopierAbbr.RegisterDSeriesFtp(copier, name, host, _port, _root, _user, _pass, favorite, _shell.Logger.Write) : xerox ? XeroxAddressBook.RegisterFtp(copier, name, host, _port, _root, _user, _pass, favorite, _shell.Logger.Write) : CanonAddressBook.RegisterFtp(copier, name, host, _port, _root, _user, _pass, _shell.Logger.Write); }
          catch (Exception ex) { error = ex.Message; }
          // Only successful Sindoh D series and Kyocera registrations remember the entry and
          // install the IP watcher.
          if (error == null) { if (sindohD || kyocera) { CopierAbbr.TryRememberFtp(copier, host, _root, name, kyocera ? "ftp-kyocera" : "ftp"); IpWatchInstaller.Install(_shell.Logger.Write); } }
          _shell.Logger.Write(error == null ? "FTP 원터치 등록 확인: " + copier + ", 이름 " + name : "FTP 주소록 등록 실패: " + error);
          _shell.UI(delegate {
            if (IsDisposed) return;
            // _host is updated only on success, so a failed registration leaves the earlier host
            // for the next test or registration.
            if (error == null) { _host = host; stepAbbr.Set(2, result + " [" + name + "] 등록 완료\r\n받을 PC: " + host + ", 포트: " + _port + ", 경로: " + _root); stepTest.Set(0, "[연결 테스트]로 PC FTP 서버를 확인하고 실제 스캔해 주세요."); }
            else stepAbbr.Set(3, error);
            SetBusy(false);
          });
        }) { IsBackground = true }.Start();
      }
    }

    void Test() {
      if (!Ready()) return; // 확정/검증된 값으로만 테스트
      SetBusy(true); stepTest.Set(1, "FTP 로그인·파일 쓰기 및 저장 위치 확인 중...");
      new Thread(delegate () {
        // The test uses the confirmed fields, not the text boxes. A null result means the login,
        // the file write and the save location all checked out.
        string error = FtpConnectionTest.Check(_host, _port, _path, _user, _pass, _root);
        _shell.Logger.Write("FTP 연결 테스트: " + (error ?? "PC FTP 로그인·저장 위치 확인 정상"));
        _shell.UI(delegate { if (IsDisposed) return; stepTest.Set(error == null ? 2 : 3, error ?? "이 PC의 FTP 로그인·파일 쓰기·저장 위치 정상.\r\n실제 스캔 파일을 받았다면 추가 확인은 필요 없어요."); SetBusy(false); });
      }) { IsBackground = true }.Start();
    }
  }
}
