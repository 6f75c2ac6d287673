/*
 * A WinForms control that lists office printers found by an SNMP range scan or added by IP, lets
 * the user edit each one's name, driver and print presets in a side panel, and installs the
 * checked ones in one batch. Each row is a DeviceSetup linked both ways to its ListViewItem
 * through Tag and Item, and the detail panel edits whichever setup is held in _cur. Edits flow
 * back into the row text and into the default-printer combo through RebuildDefault. The _loading
 * flag keeps change handlers from reacting while code itself fills controls. Slow work runs on
 * background threads, with UI changes sent back through _shell.UI, and Busy locks editing
 * meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrinterSetup {
  /// <summary>
  /// INSTALL SCREEN - SNMP scan, printer row editing (name, color, sides, duplex
  ///   direction) and batch install.
  /// </summary>
  class InstallView : UserControl {
    /// <summary>
    /// Host form that supplies the driver Catalog, the Logger, UI-thread marshalling through UI and
    /// the CatalogLoaded event.
    /// </summary>
    MainForm _shell;
    /// <summary>
    /// One entry per distinct IP, in the order added; AddDevice refuses a second entry for an IP
    /// that is already listed.
    /// </summary>
    readonly List<DeviceSetup> _items = new List<DeviceSetup>();
    /// <summary>
    /// Setup shown in the detail panel, or null when no row is selected; every detail-panel handler
    /// returns early when it is null.
    /// </summary>
    DeviceSetup _cur;
    /// <summary>
    /// True while code writes into controls, so that ItemChecked, name, preset and direction
    /// handlers ignore those programmatic changes instead of treating them as user edits.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Set only through SetBusy; while true the install, scan and edit controls are disabled.
    /// </summary>
    public bool Busy;
    public string SearchRange { get { return txtRange.Text.Trim(); } }

    public InstallView(MainForm shell) {
      _shell = shell;
      BackColor = Theme.Bg;
      Font = Theme.F(9.5f);
      Build();
      txtRange.Text = Snmp.LocalPrefix();
      // Whenever the shell reports a new catalog, rows without a hand-picked driver are matched
      // again.
      _shell.CatalogLoaded += delegate { RematchAll(); };
    }

    TextBox txtRange; Button btnScan, btnAdd, btnInstall, btnManual;
    Label lblStatus, lblEmpty; ListView lv; ComboBox cboDefault;
    CheckBox chkTest; ProgressBar progress;
    Panel detail, detailBody; Label dModel, dIp, dDriver, detailEmpty;
    TextBox dName; Button dChange, dFetch; Label fetchHint;
    CheckBox cMono, cColor, cSimplex, cDuplex; Label dSummary;
    ComboBox dDir;

    void Build() {
      // 검색 바
      Controls.Add(Theme.MakeLabel("검색 대역", 20, 20, Font, Theme.Muted));
      txtRange = new TextBox(); txtRange.Location = new Point(88, 16); txtRange.Width = 150;
      Controls.Add(txtRange);
      btnScan = Theme.Primary("복합기 찾기", 248, 11, 130, 34);
      btnScan.Click += delegate { Scan(); };
      Controls.Add(btnScan);
      btnAdd = Theme.Secondary("IP로 추가", 386, 11, 100, 34);
      btnAdd.Click += delegate { AddByIp(); };
      Controls.Add(btnAdd);
      lblStatus = Theme.MakeLabel("", 660, 20, Font, Theme.Muted);
      lblStatus.AutoSize = false; lblStatus.AutoEllipsis = true;
      lblStatus.Size = new Size(320, 20);
      Controls.Add(lblStatus);

      // 목록
      Panel listCard = Theme.CardPanel(20, 58, 600, 388);
      Controls.Add(listCard);
      lv = new ListView();
      lv.View = View.Details; lv.CheckBoxes = true; lv.FullRowSelect = true;
      lv.HideSelection = false; lv.MultiSelect = false;
      lv.BorderStyle = BorderStyle.None;
      lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
      lv.Location = new Point(10, 10); lv.Size = new Size(580, 368);
      lv.Font = Theme.F(9.5f);
      // The 1x30 image list only sets the row height of the details view to 30 pixels; no images
      // are assigned.
      ImageList il = new ImageList(); il.ImageSize = new Size(1, 30);
      lv.SmallImageList = il;
      lv.Columns.Add("복합기", 185); lv.Columns.Add("IP 주소", 110);
      lv.Columns.Add("드라이버", 170); lv.Columns.Add("상태", 110);
      lv.SelectedIndexChanged += delegate {
        ShowDetail(lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as DeviceSetup : null);
      };
      // During AddDevice _loading is set, so programmatically checking a new row neither moves the
      // selection nor rebuilds the combo twice.
      lv.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) {
        if (_loading) return;
        // 체크하면 그 복합기가 바로 아래에 펼쳐져 보이게 한다.
        if (e.Item.Checked && !e.Item.Selected) {
          e.Item.Selected = true; e.Item.Focused = true; e.Item.EnsureVisible();
        }
        // The install button count and the default-printer choices both depend on which rows are
        // checked.
        UpdateInstallButton(); RebuildDefault();
      };
      listCard.Controls.Add(lv);
      lblEmpty = new Label();
      lblEmpty.Text = "[복합기 찾기]를 누르면\r\n사무실 복합기가 여기에 나타나요.";
      lblEmpty.Font = Theme.F(11f); lblEmpty.ForeColor = Theme.Muted;
      lblEmpty.BackColor = Color.White; lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
      lblEmpty.Location = new Point(40, 140); lblEmpty.Size = new Size(500, 80);
      // Hosted inside the list view so it overlays the empty list; AddDevice hides it once a row
      // exists.
      lv.Controls.Add(lblEmpty);

      // 상세
      detail = Theme.CardPanel(636, 58, 344, 388);
      Controls.Add(detail);
      BuildDetail();

      // 하단
      Controls.Add(Theme.MakeLabel("기본 프린터", 20, 466, Font, Theme.Text));
      cboDefault = new ComboBox();
      cboDefault.DropDownStyle = ComboBoxStyle.DropDownList;
      cboDefault.Location = new Point(104, 462); cboDefault.Width = 330;
      // Index 0 is the "no default" placeholder; RebuildDefault re-adds it first every time and
      // StartInstall treats index 0 as no default.
      cboDefault.Items.Add("지정 안 함"); cboDefault.SelectedIndex = 0;
      Controls.Add(cboDefault);
      chkTest = new CheckBox();
      chkTest.Text = "설치 후 테스트 페이지";
      chkTest.AutoSize = true; chkTest.Location = new Point(452, 465);
      Controls.Add(chkTest);
      btnInstall = Theme.Primary("설치하기", 760, 454, 220, 44);
      btnInstall.Font = Theme.F(12f, FontStyle.Bold);
      btnInstall.Click += delegate { StartInstall(); };
      Controls.Add(btnInstall);
      btnManual = Theme.Secondary("수동 설치", 636, 454, 116, 44);
      btnManual.Click += delegate { OpenManualInstall(); };
      Controls.Add(btnManual);
      progress = new ProgressBar();
      progress.Location = new Point(20, 512); progress.Size = new Size(960, 6);
      progress.Style = ProgressBarStyle.Continuous;
      Controls.Add(progress);
      UpdateInstallButton();
    }

    /// <summary>
    /// Same as Theme.MakeLabel but with the card background, so labels blend into the detail panel.
    /// </summary>
    Label CardLabel(string text, int x, int y, Font f, Color c) {
      Label l = Theme.MakeLabel(text, x, y, f, c);
      l.BackColor = Theme.Card; return l; // detail은 Card 배경
    }

    void BuildDetail() {
      detailEmpty = new Label();
      detailEmpty.Text = "왼쪽 목록에서\r\n복합기를 선택하세요.";
      detailEmpty.Font = Theme.F(10.5f); detailEmpty.ForeColor = Theme.Muted;
      detailEmpty.BackColor = Theme.Card; detailEmpty.TextAlign = ContentAlignment.MiddleCenter;
      detailEmpty.Location = new Point(20, 150); detailEmpty.Size = new Size(304, 60);
      detail.Controls.Add(detailEmpty);
      detailBody = new Panel();
      detailBody.Location = new Point(2, 2); detailBody.Size = new Size(340, 384);
      detailBody.BackColor = Theme.Card; detailBody.Visible = false;
      detail.Controls.Add(detailBody);

      dModel = CardLabel("", 16, 14, Theme.F(13f, FontStyle.Bold), Theme.Text);
      dModel.AutoSize = false; dModel.AutoEllipsis = true; dModel.Size = new Size(310, 26);
      detailBody.Controls.Add(dModel);
      dIp = CardLabel("", 17, 42, Theme.F(9.5f), Theme.Muted);
      detailBody.Controls.Add(dIp);

      detailBody.Controls.Add(CardLabel("프린터 이름", 16, 72, Theme.F(9f, FontStyle.Bold), Theme.Text));
      dName = new TextBox();
      dName.Location = new Point(16, 92); dName.Width = 310;
      // A hand edit sets NameEdited, which stops UpdateAutoName from overwriting the name when
      // presets change later.
      dName.TextChanged += delegate {
        if (_loading || _cur == null) return;
        _cur.Name = dName.Text; _cur.NameEdited = true;
        _cur.Item.Text = dName.Text; RebuildDefault();
      };
      detailBody.Controls.Add(dName);

      detailBody.Controls.Add(CardLabel("드라이버", 16, 128, Theme.F(9f, FontStyle.Bold), Theme.Text));
      dDriver = CardLabel("", 16, 150, Theme.F(9f), Theme.Text);
      dDriver.AutoSize = false; dDriver.AutoEllipsis = true; dDriver.Size = new Size(232, 20);
      detailBody.Controls.Add(dDriver);
      dChange = Theme.Secondary("변경", 256, 144, 70, 28);
      dChange.Click += delegate { PickDriver(); };
      detailBody.Controls.Add(dChange);

      detailBody.Controls.Add(CardLabel("인쇄 프리셋", 16, 184, Theme.F(9f, FontStyle.Bold), Theme.Text));
      Label lColor = CardLabel("색상", 18, 216, Theme.F(9f), Theme.Muted);
      detailBody.Controls.Add(lColor);
      cMono = Theme.Chip("흑백", 70, 208, 126, 34);
      cColor = Theme.Chip("컬러", 200, 208, 126, 34);
      Label lSide = CardLabel("인쇄면", 18, 258, Theme.F(9f), Theme.Muted);
      detailBody.Controls.Add(lSide);
      cSimplex = Theme.Chip("단면", 70, 250, 126, 34);
      cDuplex = Theme.Chip("양면", 200, 250, 126, 34);
      foreach (CheckBox chip in new CheckBox[] { cMono, cColor, cSimplex, cDuplex }) {
        // Copied into a local so each handler captures its own chip, even under older C# rules
        // where the foreach variable is shared by all iterations.
        CheckBox c = chip;
        c.CheckedChanged += delegate { OnPresetChanged(c); };
        detailBody.Controls.Add(c);
      }
      detailBody.Controls.Add(CardLabel("양면 방향", 18, 298, Theme.F(9f), Theme.Muted));
      dDir = new ComboBox();
      dDir.DropDownStyle = ComboBoxStyle.DropDownList;
      dDir.Items.Add("긴 쪽 넘김 (보통)");
      dDir.Items.Add("짧은 쪽 넘김 (달력식)");
      dDir.SelectedIndex = 0;
      dDir.Location = new Point(70, 294); dDir.Width = 256;
      dDir.SelectedIndexChanged += delegate {
        if (_loading || _cur == null) return;
        // Item 1 is the short-edge entry; any other index stores long-edge.
        _cur.ShortEdge = dDir.SelectedIndex == 1;
        UpdateAutoName(); dSummary.Text = _cur.Summary(); RebuildDefault();
      };
      detailBody.Controls.Add(dDir);

      dSummary = CardLabel("", 16, 330, Theme.F(9f, FontStyle.Bold), Theme.Brand);
      dSummary.AutoSize = false; dSummary.AutoEllipsis = true; dSummary.Size = new Size(310, 20);
      detailBody.Controls.Add(dSummary);

      // The hint and the fetch button share the same spot; ShowDetail makes exactly one of them
      // visible.
      fetchHint = CardLabel("선택하지 않으면 드라이버 기본 설정으로 설치돼요.\r\n여러 개를 선택하면 조합별 프린터를 설치해요.", 16, 350, Theme.F(8.5f), Theme.Muted);
      detailBody.Controls.Add(fetchHint);
      dFetch = Theme.Primary("드라이버 자동 받기 · 설치", 16, 348, 310, 32);
      dFetch.Visible = false;
      dFetch.Click += delegate { FetchAndInstall(); };
      detailBody.Controls.Add(dFetch);
    }

    /// <summary>
    /// Reads all four chips back into the setup, whichever one changed, then refreshes the auto
    /// name, the summary and the default list.
    /// </summary>
    void OnPresetChanged(CheckBox chip) {
      if (_loading || _cur == null) return;
      _cur.Mono = cMono.Checked; _cur.ColorSel = cColor.Checked;
      _cur.Simplex = cSimplex.Checked; _cur.Duplex = cDuplex.Checked;
      // Duplex direction only matters, and is only editable, when duplex is selected.
      dDir.Enabled = _cur.Duplex && !Busy;
      UpdateAutoName();
      dSummary.Text = _cur.Summary();
      RebuildDefault();
    }

    /// <summary>
    /// Leaves hand-edited names alone; otherwise writes the generated name into the text box under
    /// _loading so the TextChanged handler does not mark it as edited.
    /// </summary>
    void UpdateAutoName() {
      if (_cur == null || _cur.NameEdited) return;
      _cur.Name = _cur.AutoName();
      _loading = true; dName.Text = _cur.Name; _loading = false;
      _cur.Item.Text = _cur.Name;
    }

    /// <summary>
    /// Fills every detail control from s under _loading, then applies Busy to enable or disable
    /// them; SetBusy calls this again to refresh those enabled states.
    /// </summary>
    void ShowDetail(DeviceSetup s) {
      _cur = s;
      detailBody.Visible = s != null;
      detailEmpty.Visible = s == null;
      if (s == null) return;
      _loading = true;
      dModel.Text = s.Device.ModelText;
      dIp.Text = s.Device.Ip;
      dName.Text = s.Name;
      ShowDriver(s);
      cMono.Checked = s.Mono; cColor.Checked = s.ColorSel;
      cSimplex.Checked = s.Simplex; cDuplex.Checked = s.Duplex;
      dDir.SelectedIndex = s.ShortEdge ? 1 : 0;
      dSummary.Text = s.Summary();
      dName.Enabled = dChange.Enabled = !Busy;
      foreach (CheckBox chip in new[] { cMono, cColor, cSimplex, cDuplex }) chip.Enabled = !Busy;
      dDir.Enabled = s.Duplex && !Busy;
      // The fetch button appears when no driver is set, when the last install reported a missing
      // package, or when the loaded catalog has no package for the chosen driver; the null test
      // comes first so Driver is never dereferenced when null.
      bool needFetch = s.Driver == null || s.NeedsDriverFetch ||
        (_shell.Catalog != null && _shell.Catalog.PackageOf(s.Driver.Package) == null);
      dFetch.Visible = needFetch;
      dFetch.Enabled = !Busy && _shell.Catalog != null;
      fetchHint.Visible = !dFetch.Visible;
      _loading = false;
    }

    void ShowDriver(DeviceSetup s) {
      if (s.Driver == null) {
        dDriver.Text = "⚠ 맞는 드라이버를 골라 주세요";
        dDriver.ForeColor = Theme.Bad;
      } else {
        dDriver.Text = s.Driver.Name;
        dDriver.ForeColor = Theme.Text;
      }
    }

    /// <summary>
    /// Sub-item 0 is the name, 1 the IP, 2 the driver and 3 the status, matching the columns added
    /// in Build.
    /// </summary>
    void UpdateRow(DeviceSetup s) {
      s.Item.Text = s.Name;
      s.Item.SubItems[2].Text = s.Driver != null ? s.Driver.Name : "⚠ 선택 필요";
      s.Item.SubItems[2].ForeColor = s.Driver != null ? Theme.Text : Theme.Bad;
    }

    /// <summary>
    /// Touches controls directly, so worker-thread callers wrap it in _shell.UI.
    /// </summary>
    void SetStatus(DeviceSetup s, string text, Color color) {
      s.Item.SubItems[3].Text = text; s.Item.SubItems[3].ForeColor = color;
    }

    void Status(string text, Color color) {
      // Marshals the label change through _shell.UI so this can be called from worker threads; the
      // text is also written to the log.
      _shell.UI(delegate { lblStatus.Text = text; lblStatus.ForeColor = color; });
      _shell.Logger.Write(text);
    }

    /// <summary>
    /// A repeat IP only adds a check to the existing row (never removes one) and returns; a new
    /// device gets an auto name, a catalog match if a catalog is loaded, and a "waiting" status.
    /// </summary>
    void AddDevice(DeviceInfo dev, bool check) {
      foreach (DeviceSetup d in _items)
        if (d.Device.Ip == dev.Ip) { if (check) d.Item.Checked = true; return; }
      DeviceSetup s = new DeviceSetup();
      s.Device = dev;
      s.Name = s.AutoName();
      if (_shell.Catalog != null) s.Driver = _shell.Catalog.Match(dev);
      ListViewItem li = new ListViewItem(new string[] { s.Name, dev.Ip, "", "" });
      // Needed so the per-sub-item colors set here and in UpdateRow and SetStatus take effect.
      li.UseItemStyleForSubItems = false;
      li.SubItems[1].ForeColor = Theme.Muted;
      li.Tag = s; s.Item = li;
      _items.Add(s);
      _loading = true;
      lv.Items.Add(li);
      li.Checked = check;
      _loading = false;
      UpdateRow(s); SetStatus(s, "대기", Theme.Muted);
      lblEmpty.Visible = false;
      // The first device added to an unselected list gets selected, which shows it in the detail
      // panel.
      if (lv.SelectedItems.Count == 0) li.Selected = true;
      UpdateInstallButton(); RebuildDefault();
    }

    // 드라이버 목록이 강제 갱신으로 교체되면 미지정 행만 새 목록으로 다시 고른다.
    void RematchAll() {
      foreach (DeviceSetup s in _items) {
        // Rows whose driver was picked by hand or prepared by FetchAndInstall keep it.
        if (s.DriverManual) continue;
        s.Driver = _shell.Catalog.Match(s.Device);
        UpdateRow(s);
      }
      // Only the driver label is refreshed here; the fetch button updates on the next ShowDetail.
      if (_cur != null) ShowDriver(_cur);
    }

    /// <summary>
    /// Returns rows in _items order; StartInstall relies on this list lining up index for index
    /// with its job list.
    /// </summary>
    List<DeviceSetup> Checked() { return _items.Where(x => x.Item.Checked).ToList(); }

    void UpdateInstallButton() {
      int n = Checked().Count;
      // For example, three checked rows give a label ending in "(3대)"; none checked disables the
      // button.
      btnInstall.Text = n > 0 ? "설치하기 (" + n + "대)" : "설치하기";
      btnInstall.Enabled = n > 0 && !Busy;
    }

    /// <summary>
    /// Rebuilds the combo from every checked setup's printer names and keeps the previous choice by
    /// text when it still exists.
    /// </summary>
    void RebuildDefault() {
      string keep = cboDefault.SelectedItem as string;
      // True only when the combo held nothing but the placeholder and it was selected, meaning no
      // printer names were available before this call.
      bool none = cboDefault.Items.Count <= 1 && keep == "지정 안 함";
      cboDefault.BeginUpdate();
      cboDefault.Items.Clear(); cboDefault.Items.Add("지정 안 함");
      foreach (DeviceSetup s in Checked())
        foreach (string n in s.PrinterNames()) cboDefault.Items.Add(n);
      int i = keep != null ? cboDefault.Items.IndexOf(keep) : -1;
      // Trace: placeholder only, then one device yields names A and B; keep is the placeholder, so
      // i is 0, but none is true and Count is 3, so i becomes 1 and A is chosen. A kept name that
      // vanished (e.g. renamed) falls back the same way.
      if (i < 0 || (none && cboDefault.Items.Count > 1))
        i = cboDefault.Items.Count > 1 ? 1 : 0; // 단일 장비면 기본 프린터로 자동 선택
      cboDefault.SelectedIndex = i;
      cboDefault.EndUpdate();
    }

    void PickDriver() {
      if (_cur == null) return;
      if (_shell.Catalog == null) {
        MessageBox.Show(this, "드라이버 목록을 아직 불러오지 못했습니다.", "안내"); return;
      }
      // The unknown-device placeholder is passed as an empty model so it is not used as the
      // dialog's search text.
      string model = _cur.Device.ModelText == "알 수 없는 장치" ? "" : _cur.Device.ModelText;
      using (DriverListForm f = new DriverListForm(_shell.Catalog, true, model)) {
        if (f.ShowDialog(this) == DialogResult.OK && f.SelectedDriver != null) {
          // DriverManual protects this choice from RematchAll.
          _cur.Driver = f.SelectedDriver; _cur.DriverManual = true;
          ShowDriver(_cur); UpdateRow(_cur);
        }
      }
    }

    void OpenManualInstall() {
      if (Busy) return;
      // Uses the selected device's IP, otherwise whatever is in the range box; only an IPv4
      // address counts as an IP here.
      string ip = _cur != null ? _cur.Device.Ip : txtRange.Text.Trim();
      System.Net.IPAddress parsedIp;
      bool hasIp = System.Net.IPAddress.TryParse(ip, out parsedIp) &&
        parsedIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
      string message = "Windows 프린터 추가 화면을 열어요.\r\n\r\n" +
        "1. [원하는 프린터가 목록에 없습니다] 선택\r\n" +
        "2. [TCP/IP 주소 또는 호스트 이름으로 프린터 추가] 선택\r\n" +
        "3. 복합기 IP 입력\r\n" +
        "4. 제조사/모델을 고르거나 [디스크 있음]에서 준비한 INF 파일 선택";
      if (hasIp) message += "\r\n\r\n선택한 복합기 IP: " + ip + "\r\nIP를 복사한 뒤 설치 화면을 열까요?";
      else message += "\r\n\r\n설치 화면을 열까요?";
      if (MessageBox.Show(this, message, "수동 프린터 설치", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
        return;
      try {
        // The IP goes to the clipboard so it can be pasted into the Windows wizard's address
        // field.
        if (hasIp) Clipboard.SetText(ip);
        string launcher = System.IO.Path.Combine(Environment.SystemDirectory, "rundll32.exe");
        // printui.dll's PrintUIEntry with /il opens the standard Windows Add Printer wizard; any
        // launch error lands in the catch below.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
          launcher, "printui.dll,PrintUIEntry /il") { UseShellExecute = true });
        Status("수동 설치 화면을 열었어요. Windows 안내에 따라 설치를 완료하세요.", Theme.Brand);
      } catch (Exception ex) {
        MessageBox.Show(this, "수동 설치 화면을 열지 못했어요. " + ex.Message, "안내");
      }
    }

    void SetBusy(bool busy) {
      Busy = busy;
      _shell.UpdateWorkState();
      btnManual.Enabled = !busy;
      btnScan.Enabled = btnAdd.Enabled = txtRange.Enabled = !busy;
      // The list stays enabled while busy so rows can still be selected and inspected; ShowDetail
      // disables the editing controls instead.
      cboDefault.Enabled = chkTest.Enabled = !busy; lv.Enabled = true;
      // Marquee while busy because no step counts are reported; the bar is reset to empty
      // afterwards.
      progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
      if (!busy) progress.Value = 0;
      UpdateInstallButton();
      if (_cur != null) ShowDetail(_cur);
    }

    /// <summary>
    /// Marks the view busy on the calling UI thread, runs work on a background thread, reports any
    /// exception through Status, and always clears busy back on the UI thread.
    /// </summary>
    void Background(System.Threading.ThreadStart work) {
      SetBusy(true);
      new System.Threading.Thread(delegate() {
        try { work(); }
        catch (Exception ex) { Status("오류: " + ex.Message, Theme.Bad); }
        finally { _shell.UI(delegate { SetBusy(false); }); }
      }) { IsBackground = true }.Start();
    }

    // ================= SCAN =================
    void Scan() {
      // An empty target list means the range text could not be turned into addresses, so nothing
      // is scanned.
      List<System.Net.IPAddress> targets = Snmp.RangeTargets(txtRange.Text);
      if (targets.Count == 0) {
        MessageBox.Show(this, "검색 대역을 192.168.0. 처럼 입력해 주세요.", "안내"); return;
      }
      Status("복합기를 찾고 있어요... (약 10초)", Theme.Brand);
      Background(delegate {
        // The catalog is read once on the worker so the whole scan matches against the same
        // catalog.
        Catalog cat = _shell.Catalog;
        List<DeviceInfo> printers = PrinterDiscovery.Scan(targets, cat);
        _shell.UI(delegate {
          // A single found printer is checked right away; with several, the user chooses. Devices
          // already listed are merged by IP in AddDevice.
          foreach (DeviceInfo d in printers) AddDevice(d, printers.Count == 1);
          if (printers.Count == 0)
            Status("복합기를 찾지 못했어요. 복합기 화면에서 IP를 확인해 [IP로 추가]를 눌러 주세요.", Theme.Bad);
          else
            Status("복합기 " + printers.Count + "대를 찾았어요. 설치할 복합기를 체크하세요.", Theme.Ok);
        });
      });
    }

    void AddByIp() {
      string ip = txtRange.Text.Trim();
      System.Net.IPAddress parsed;
      // The four-part check is added because IPAddress.TryParse also accepts short forms such as
      // "10.1".
      if (!System.Net.IPAddress.TryParse(ip, out parsed) || ip.Split('.').Length != 4) {
        MessageBox.Show(this, "검색 대역 칸에 복합기 IP 전체를 입력한 뒤 눌러 주세요.\r\n(예: 192.168.0.53)", "안내");
        return;
      }
      Status(ip + " 확인 중...", Theme.Brand);
      Background(delegate {
        DeviceInfo d = Snmp.Query(ip, Settings.SnmpCommunity);
        // A reply counts only when its Combined text is not blank; with no reply at all a bare
        // DeviceInfo carrying just the IP is added, so the user can still pick a driver by hand.
        bool answered = d != null && d.Combined.Trim().Length > 0;
        if (d == null) { d = new DeviceInfo(); d.Ip = ip; }
        _shell.UI(delegate {
          AddDevice(d, true);
          Status(answered ? ip + " 추가: " + d.ModelText
            : ip + " 에서 모델 정보를 받지 못했어요. 드라이버를 직접 골라 주세요.",
            answered ? Theme.Ok : Theme.Warn);
        });
      });
    }

    static long IpKey(string ip) {
      long r = 0; int n;
      foreach (string p in ip.Split('.')) { int.TryParse(p, out n); r = r * 256 + n; }
      return r;
    }

    // ================= INSTALL =================
    void StartInstall() {
      // Every checked setup is validated and turned into a job before anything is installed, so
      // one bad row stops the whole batch with nothing changed.
      List<DeviceSetup> sel = Checked();
      if (sel.Count == 0) return;
      if (_shell.Catalog == null) {
        MessageBox.Show(this, "드라이버 목록을 불러오지 못해 설치할 수 없어요.\r\n인터넷 연결을 확인해 주세요.", "안내");
        return;
      }
      // Null when the placeholder at index 0 is selected.
      string def = cboDefault.SelectedIndex > 0 ? cboDefault.SelectedItem as string : null;

      // 미리 전부 검증
      List<PrinterJob> jobs = new List<PrinterJob>();
      List<string> reserved = new List<string>();
      List<string> existing = new List<string>();
      foreach (DeviceSetup s in sel) {
        PrinterJob job = s.BuildJob(def);
        string label = s.Device.ModelText + " (" + s.Device.Ip + ")";
        if (job.Driver == null) {
          Reveal(s); MessageBox.Show(this, label + "\r\n드라이버를 먼저 골라 주세요.", "안내"); return;
        }
        if (job.Options.Count == 0) {
          Reveal(s); MessageBox.Show(this, label + "\r\n인쇄 프리셋을 하나 이상 골라 주세요.", "안내"); return;
        }
        if (job.BaseName.Length == 0 || job.BaseName.IndexOfAny(new char[] { '\\', ',', '!' }) >= 0) {
          Reveal(s);
          MessageBox.Show(this, label + "\r\n프린터 이름을 확인해 주세요. (\\ , ! 는 쓸 수 없어요)", "안내"); return;
        }
        foreach (PrintOption o in job.Options) {
          string nm = job.NameFor(o);
          // Names must be unique across the whole batch, ignoring case, since Windows printer
          // names are compared that way.
          if (reserved.Contains(nm, StringComparer.OrdinalIgnoreCase)) {
            MessageBox.Show(this, "같은 프린터 이름이 두 번 나와요: " + nm + "\r\n프린터 이름을 바꿔 주세요.", "안내");
            return;
          }
          reserved.Add(nm);
          // Conflicts with printers already on this machine are only collected here and put to the
          // user together below.
          if (Native.PrinterExists(nm)) existing.Add(nm);
        }
        jobs.Add(job);
      }
      if (existing.Count > 0) {
        DialogResult r = MessageBox.Show(this,
          "이미 같은 이름의 프린터가 있어요.\r\n\r\n" +
          string.Join("\r\n", existing.Take(10).ToArray()) +
          (existing.Count > 10 ? "\r\n… 외 " + (existing.Count - 10) + "개" : "") +
          "\r\n\r\n[예] 기존 프린터를 지우고 새로 설치\r\n[아니요] 취소 (프린터 이름을 바꿔서 다시 시도)",
          "이름 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        // Replace is set on every job, not only on the ones whose names conflict.
        foreach (PrinterJob j in jobs) j.Replace = true;
      }
      bool testPage = chkTest.Checked;
      foreach (DeviceSetup s in sel) SetStatus(s, "대기 중", Theme.Muted);
      Status("설치를 시작합니다...", Theme.Brand);

      Background(delegate {
        using (SetupLease.EnterInstall()) {
          Printing pr = new Printing(_shell.Catalog, _shell.Logger.Write);
          List<string> installed = new List<string>();
          string defInstalled = null;
          int ok = 0, warned = 0;
          for (int i = 0; i < jobs.Count; i++) {
            // sel[i] matches jobs[i] because every checked setup either produced a job or made the
            // method return.
            DeviceSetup s = sel[i];
            PrinterJob j = jobs[i];
            Status("[" + (i + 1) + "/" + jobs.Count + "] " + j.BaseName + " 설치 중...", Theme.Brand);
            List<string> done = new List<string>();
            string last = "";
            string jobDefault;
            bool good = pr.Install(j, delegate(string msg) {
              // The last progress message is kept for the final status and tooltip; messages
              // starting with the failure prefix are shown in the bad color.
              last = msg; _shell.UI(delegate { SetStatus(s, Short(msg), msg.StartsWith("실패") ? Theme.Bad : Theme.Brand); });
            }, done, out jobDefault);
            // If several jobs report a default, the last one wins and is applied once after the
            // loop.
            if (jobDefault != null) defInstalled = jobDefault;
            installed.AddRange(done);
            // A failure caused by a missing package makes ShowDetail offer the fetch button for
            // that row.
            s.NeedsDriverFetch = !good && pr.LastPackageMissing;
            if (good) ok++;
            // A success whose last message carries the "needs check" marker is counted as a
            // warning instead of a clean success.
            bool warn = good && last.Contains("확인 필요");
            if (warn) warned++;
            string text = good ? (warn ? "완료 (옵션 확인)" : "✔ 완료") : Short(last.StartsWith("실패") ? last : "실패");
            Color color = good ? (warn ? Theme.Warn : Theme.Ok) : Theme.Bad;
            // Successful rows are unchecked so a retry only picks up the ones that failed.
            _shell.UI(delegate { SetStatus(s, text, color); s.Item.ToolTipText = last; if (good) s.Item.Checked = false; });
          }
          if (defInstalled != null) pr.SetDefault(defInstalled);
          if (testPage) foreach (string p in installed) Printing.PrintTestPage(p);
          // fail counts devices, while installed.Count counts printers, since one device can
          // install several named printers.
          int fail = jobs.Count - ok;
          string summary = "프린터 " + installed.Count + "개 설치 완료" +
            (fail > 0 ? " · 실패 " + fail + "대" : "") +
            (defInstalled != null ? " · 기본 프린터: " + defInstalled : "");
          Status(summary, (fail > 0) ? Theme.Bad : (warned > 0 ? Theme.Warn : Theme.Ok));
          _shell.UI(delegate {
            // The " · " separators of the summary become separate lines in the dialog.
            string msg = summary.Replace(" · ", "\r\n");
            if (warned > 0)
              msg += "\r\n\r\n일부 인쇄 옵션은 드라이버가 저장하지 않았어요.\r\n인쇄 기본 설정에서 한 번 확인해 주세요.";
            msg += fail > 0 ? "\r\n\r\n실패한 복합기는 목록의 상태에 마우스를 올려 이유를 확인하세요.\r\n고객센터: " + Settings.Phone
                            : "\r\n\r\n이제 인쇄해 보세요!";
            MessageBox.Show(this, msg, fail > 0 ? "설치 결과" : "설치 완료",
              MessageBoxButtons.OK, fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
          });
        }
      });
    }

    // ===== 드라이버 자동 수집 =====
    void FetchAndInstall() {
      // The target is taken now so later selection changes cannot redirect the fetch or the
      // install that follows.
      DeviceSetup target = _cur;
      if (target == null || Busy || _shell.Catalog == null) return;
      if (MessageBox.Show(this, "복합기 모델과 Windows 종류를 누리테크 NAS로 보내 드라이버를 준비하고 설치합니다.\r\n\r\n공식 패키지가 확인된 모델은 자동으로 진행하며, 처음 확인하는 모델은 관리자 검토가 필요할 수 있습니다.\r\n계속할까요?",
            "드라이버 자동 준비",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        return;
      SetBusy(true);
      Form wait = new Form();
      wait.Text = "드라이버 준비"; wait.ClientSize = new Size(460, 150);
      wait.StartPosition = FormStartPosition.CenterParent;
      wait.FormBorderStyle = FormBorderStyle.FixedDialog; wait.MaximizeBox = false; wait.MinimizeBox = false;
      Label info = new Label();
      info.Text = "NAS에 요청을 보내고 있습니다...";
      info.Location = new Point(20, 20); info.Size = new Size(420, 52);
      info.Font = Theme.F(10f);
      Button cancel = Theme.Secondary("대기 취소", 320, 97, 120, 32);
      var cancelled = new System.Threading.CancellationTokenSource();
      bool finished = false;
      DriverEntry prepared = null;
      Catalog refreshed = null;
      Exception failure = null;
      cancel.Click += delegate {
        cancelled.Cancel();
        cancel.Enabled = false;
        info.Text = "취소 처리 중...";
      };
      // Until the worker finishes, closing the dialog only requests cancellation; the worker's
      // finally sets finished and closes it.
      wait.FormClosing += delegate(object sender, FormClosingEventArgs e) {
        // 작업이 끝나기 전에는 창을 닫지 않고 취소만 요청한다.
        if (!finished) {
          cancelled.Cancel();
          e.Cancel = true;
        }
      };
      wait.Controls.Add(info); wait.Controls.Add(cancel);
      // The worker starts on Shown, so the dialog's handle exists before the worker calls
      // BeginInvoke on it.
      wait.Shown += delegate {
        new System.Threading.Thread(delegate() {
          try {
            // The model text sent is KnownModel when set, otherwise HrDescr, otherwise SysDescr.
            string model = target.Device.KnownModel.Length > 0 ? target.Device.KnownModel :
              (target.Device.HrDescr.Length > 0    ? target.Device.HrDescr : target.Device.SysDescr);
            string arch = Catalog.MyArch;
            string server = _shell.Catalog.ServerUrl;
            Action<string> report = delegate(string message) {
              if (!wait.IsDisposed)
                wait.BeginInvoke((MethodInvoker)delegate { info.Text = message; });
            };
            Func<bool> cancellation = delegate { return cancelled.IsCancellationRequested; };
            prepared = DriverFetch.Prepare(model, arch, server, report, cancellation, out refreshed);
          } catch (Exception ex) {
            failure = ex;
          } finally {
            if (!wait.IsDisposed)
              wait.BeginInvoke((MethodInvoker)delegate { finished = true; wait.Close(); });
          }
        }) { IsBackground = true }.Start();
      };
      // ShowDialog returns only after the worker closed the dialog, so prepared, refreshed and
      // failure are final by the time they are read below.
      wait.ShowDialog(this); wait.Dispose(); cancelled.Dispose(); SetBusy(false);
      if (failure != null) {
        _shell.Logger.Write("드라이버 자동 준비: " + failure.Message);
        MessageBox.Show(this, failure.Message, "드라이버 준비 결과",
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // Without both a prepared driver and a refreshed catalog nothing changes and nothing is
      // installed.
      if (prepared == null || refreshed == null) return;
      _shell.Catalog = refreshed;
      target.Driver = prepared; target.DriverManual = true;
      target.NeedsDriverFetch = false;
      // Only the target stays checked, so the StartInstall call below installs just this device
      // with its new driver.
      foreach (DeviceSetup s in _items) s.Item.Checked = ReferenceEquals(s, target);  // 바로 설치
      Reveal(target); ShowDetail(target); RebuildDefault();
      // SetBusy(false) ran above, so StartInstall can mark the view busy again for its own
      // background run.
      StartInstall();
    }

    static string Short(string s) {
      // Messages starting with the success prefix collapse to a check mark; others longer than 22
      // characters are cut, e.g. a 30-character message keeps its first 22 plus an ellipsis.
      if (s.StartsWith("설치 완료")) return "✔ 완료";
      return s.Length > 22 ? s.Substring(0, 22) + "…" : s;
    }

    /// <summary>
    /// With MultiSelect off this moves the selection to s, and the SelectedIndexChanged handler
    /// then shows it in the detail panel.
    /// </summary>
    void Reveal(DeviceSetup s) { s.Item.Selected = true; s.Item.EnsureVisible(); }
  }
}
