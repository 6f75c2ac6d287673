/*
 * Shows a modal form where the user picks a copier found by an SNMP scan of the local network and,
 * outside test mode, enters an address-book name, its English form and the PC that receives scans.
 * The constructor builds the controls and starts a background thread when the form loads. That
 * thread sorts the devices found, labels each one with a tag if it cannot be registered
 * automatically, and hands the list back to the UI thread through BeginInvoke. While the scan
 * runs, `_scanning` keeps the OK button disabled and UpdateInfo shows a waiting text. The OK
 * handler checks the IP, the name and the supported-model validators before it closes with OK, and
 * callers read the outcome through the public properties.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>
    /// Copier selection dialog.
    ///
    /// Register mode: lists copiers found by SNMP on the local network, asks for
    /// the address book name, its English form and the receiving PC, and checks
    /// the entry for supported models before closing.
    ///
    /// Test mode: only the copier is chosen. If nothing is found, the IP can be
    /// typed in; leaving it blank tests this PC only.
    /// </summary>
    class CopierPickDialog : Form
    {
        /// <summary>
        /// Suffix added to list entries that cannot be registered automatically; Model strips it
        /// and IsAuto tests for it, so it must stay identical in all three places.
        /// </summary>
        public const string ManualTag = "  (직접 등록)";

        ComboBox cbo;
        TextBox txtName, txtEnglish;
        ComboBox cboHost;
        Label lblInfo;
        readonly string _share;
        readonly bool _test;
        readonly bool _ftpMode;
        readonly int _ftpPort;
        string _initialIp = "";
        /// <summary>
        /// Starts true so the OK handler and UpdateInfo treat the form as busy until the scan
        /// callback clears it on the UI thread.
        /// </summary>
        bool _scanning = true;

        /// <summary>
        /// In test mode the English box is never created, so this returns an empty string instead
        /// of throwing.
        /// </summary>
        public string EnglishName { get { return txtEnglish != null ? txtEnglish.Text.Trim() : ""; } }
        /// <summary>
        /// cboHost exists only outside test mode; UpdateInfo checks it for null before it relies on
        /// this property.
        /// </summary>
        public string SelectedHost { get { return cboHost.Text.Trim(); } }

        public string EntryName
        {
            // Every '|' is removed, so the returned name never contains that character; like
            // EnglishName, it is empty in test mode.
            get { return txtName != null ? txtName.Text.Trim().Replace("|", "") : ""; }
        }

        // 항상 즐겨찾기로 저장해요
        public bool Favorite { get { return true; } }

        /// <summary>선택한 항목이 바로 적용 가능한 자동 모델(직접 등록 표시 없음).</summary>
        public bool IsAuto
        {
            // In FTP mode support is decided from the parsed model text; otherwise an entry counts
            // as automatic when it lacks the ManualTag suffix.
            get { return _ftpMode ? FtpAddressDialog.Supports(Model) : !cbo.Text.EndsWith(ManualTag); }
        }

        /// <summary>Detected model label, for example SINDOH M337ifx.</summary>
        public string Model
        {
            get
            {
                string t = cbo.Text.Replace(ManualTag, "").Trim();
                string ip = CopierIp;
                // When the text has no leading IP, CopierIp returns the whole text, so the
                // remainder after it is empty and the model is "".
                return t.StartsWith(ip) ? t.Substring(ip.Length).Trim() : "";
            }
        }

        /// <summary>The IP part of the selected entry.</summary>
        public string CopierIp
        {
            get
            {
                Match m = Regex.Match(cbo.Text.Trim(),
                    "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}");
                // Falls back to the whole trimmed text, so a typed value that is not an IP still
                // reaches the OK handler and fails its full-match IP check there.
                return m.Success ? m.Value : cbo.Text.Trim();
            }
        }

        /// <summary>
        /// Plain (non-FTP) register or test constructor: chains with FTP off, port 21 and no
        /// preselected receiving PC.
        /// </summary>
        public CopierPickDialog(string share, bool testMode, string initialIp,
                                string initialName, string scanUser,
                                string scanPassword)
            : this(share, testMode, initialIp, initialName,
                   scanUser, scanPassword, false, 21, null) { }

        public CopierPickDialog(string share, bool testMode, string initialIp,
                                string initialName, string scanUser,
                                string scanPassword, bool ftpMode, int ftpPort,
                                string initialHost)
        {
            _share = share;
            _test = testMode;
            _ftpMode = ftpMode;
            _ftpPort = ftpPort;
            Text = testMode ? "스캔 연결 테스트"
                 : ftpMode ? "FTP 복합기 주소록에 등록"
                 : "복합기 주소록에 등록";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = Theme.F(9.5f);
            // The register layout is taller because it adds the name, English name and host rows.
            ClientSize = new Size(420, testMode ? 236 : 358);

            Label lblTitle = Theme.MakeLabel(
                testMode ? "어느 복합기로 테스트할까요?" : "어느 복합기에 등록할까요?",
                20, 16, Theme.F(12f, FontStyle.Bold), Theme.Text);
            lblTitle.BackColor = Color.White;
            Controls.Add(lblTitle);

            Label lblSub = Theme.MakeLabel(
                testMode ? "선택한 복합기만 검사해요. 이전 기록은 제외해요."
                : ftpMode ? "FTP · C3326 · 신도리코 N500·D · 교세라 · 제록스 Apeos"
                : "신도리코·캐논 10기종 (추가 8기종 호환)·교세라·제록스 Apeos",
                20, 46, Theme.F(9f), Theme.Muted);
            lblSub.BackColor = Color.White;
            Controls.Add(lblSub);

            Label lblCopier = Theme.MakeLabel("복합기", 20, 86, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
            lblCopier.BackColor = Color.White;
            Controls.Add(lblCopier);

            cbo = new ComboBox();
            // Starts as a disabled drop-down list that holds only a placeholder; the scan callback
            // replaces the items and may switch it to an editable DropDown.
            cbo.DropDownStyle = ComboBoxStyle.DropDownList;
            cbo.Location = new Point(110, 82);
            cbo.Width = 290;
            cbo.Items.Add("복합기 검색중 잠시만 기다려주세요");
            cbo.SelectedIndex = 0;
            cbo.Enabled = false;
            cbo.SelectedIndexChanged += (x, y) => { UpdateInfo(); };
            // Stored for the scan callback, which uses it to reselect the earlier copier or to
            // prefill the typed IP.
            _initialIp = initialIp ?? "";
            cbo.TextChanged += (x, y) => UpdateInfo();
            Controls.Add(cbo);

            int infoY = 112;
            if (!testMode)
            {
                // 사용자 이름 (복합기 주소록에 보이는 이름)
                Label lblName = Theme.MakeLabel("주소록 이름", 20, 124, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                lblName.BackColor = Color.White;
                Controls.Add(lblName);
                txtName = new TextBox();
                txtName.Location = new Point(110, 120);
                txtName.Width = 290;
                txtName.MaxLength = 24;
                txtName.Text = initialName ?? "";
                Controls.Add(txtName);
                Label lblNameHint = Theme.MakeLabel("복합기 화면에 보일 사용자 이름 (예: 홍길동)", 110, 146,
                    Theme.F(8f), Theme.Muted);
                lblNameHint.BackColor = Color.White;
                Controls.Add(lblNameHint);
                Label lblEng = Theme.MakeLabel("이름(영문)", 20, 174, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                lblEng.BackColor = Color.White;
                Controls.Add(lblEng);
                txtEnglish = new TextBox();
                txtEnglish.Location = new Point(110, 170);
                txtEnglish.Width = 290;
                txtEnglish.MaxLength = 32;
                txtEnglish.Text = KyoceraAddressBook.EnglishName(txtName.Text);
                Controls.Add(txtEnglish);
                // Each edit of the name regenerates the English field, so a hand edit to the
                // English name is replaced if the name is changed afterwards.
                txtName.TextChanged += (x, y) => { txtEnglish.Text = KyoceraAddressBook.EnglishName(txtName.Text); };
                Label lblEngHint = Theme.MakeLabel("교세라용 자동 영문 변환 · 필요하면 수정하세요", 110, 196,
                    Theme.F(8f), Theme.Muted);
                lblEngHint.BackColor = Color.White;
                Controls.Add(lblEngHint);
                Label lblHost = Theme.MakeLabel("받을 PC", 20, 220, Theme.F(9.5f, FontStyle.Bold), Theme.Text);
                lblHost.BackColor = Color.White;
                Controls.Add(lblHost);
                cboHost = new ComboBox();
                cboHost.DropDownStyle = ComboBoxStyle.DropDownList;
                cboHost.Location = new Point(110, 216);
                cboHost.Width = 290;
                cboHost.Items.Add(Environment.MachineName);
                // The list holds the machine name first, then each local address not already
                // present.
                foreach (string ip in Snmp.LocalAddresses()) if (!cboHost.Items.Contains(ip)) cboHost.Items.Add(ip);
                cboHost.SelectedIndex = 0;
                Controls.Add(cboHost);
                if (!string.IsNullOrEmpty(initialHost))
                {
                    // A saved host that is not among the current addresses is appended so the
                    // earlier choice is still shown and selected.
                    if (!cboHost.Items.Contains(initialHost)) cboHost.Items.Add(initialHost);
                    cboHost.SelectedItem = initialHost;
                }
                cboHost.SelectedIndexChanged += (x, y) => UpdateInfo();
                // Moves the info label below the host row; in test mode it stays directly under
                // the copier box.
                infoY = 262;
            }

            lblInfo = Theme.MakeLabel("", 110, infoY, Theme.F(8.5f), Theme.Muted);
            lblInfo.BackColor = Color.White;
            lblInfo.AutoSize = false;
            lblInfo.Size = new Size(290, testMode ? 52 : 24);
            Controls.Add(lblInfo);

            int btnY = testMode ? 178 : 300;

            Button ok = Theme.Primary(testMode ? "테스트" : "등록", 200, btnY, 96, 40);
            // Stays disabled until the scan callback enables it.
            ok.Enabled = false;
            ok.Click += (x, y) =>
            {
                // In test mode an empty copier value is accepted so only this PC is checked.
                if (_test && CopierIp.Length == 0) { DialogResult = DialogResult.OK; return; }
                // Unlike the CopierIp pattern, this one is anchored at both ends, so text after
                // the IP is rejected.
                if (!Regex.IsMatch(CopierIp, "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$"))
                { MessageBox.Show(this, "복합기 IP를 확인해 주세요. (예: 192.168.0.191)", "안내"); return; }
                if (_scanning)
                { MessageBox.Show(this, "\ubcf5\ud569\uae30\ub97c \ucc3e\ub294 \uc911\uc774\uc5d0\uc694. \uc7a0\uc2dc\ub9cc \uae30\ub2e4\ub824 \uc8fc\uc138\uc694.", "\uc548\ub0b4"); return; }
                // The message box returns without closing the form; each failing check below
                // likewise leaves the dialog open for correction.
                if (!_test && EntryName.Length == 0)
                { MessageBox.Show(this, "주소록 이름(사용자 이름)을 입력해 주세요.", "안내"); txtName.Focus(); return; }
                // Validate automatic models before saving.
                if (!_test && _ftpMode && IsAuto)
                {
                    // Exactly one validator runs, chosen in order Kyocera, N500 or Sindoh D,
                    // Xerox, then Canon as the default. An ArgumentException is shown to the user
                    // and keeps the dialog open.
                    try
                    {
                        if (KyoceraAddressBook.IsSupported(Model))
                        {
                            KyoceraAddressBook.ValidateFtp(CopierIp, EntryName, SelectedHost,
                                _ftpPort, _share, scanUser, scanPassword, EnglishName);
                        }
                        else if (FtpAddressDialog.IsN500Model(Model) || CopierAbbr.IsSindohDModel(Model))
                        {
                            CopierAbbr.ValidateN500Ftp(EntryName, SelectedHost,
                                _ftpPort, _share, scanUser, scanPassword);
                        }
                        else if (XeroxAddressBook.IsSupported(Model))
                            XeroxAddressBook.Validate(EntryName, SelectedHost, _share,
                                                      scanUser, scanPassword, true);
                        else
                            CanonAddressBook.ValidateFtp(EntryName, SelectedHost, _ftpPort,
                                                         _share, scanUser, scanPassword);
                    }
                    catch (ArgumentException ex)
                    { MessageBox.Show(this, ex.Message, "안내"); return; }
                }
                // Outside FTP mode the Kyocera and Xerox checks run whenever the model matches,
                // whether or not the entry carries the manual tag.
                if (!_test && !_ftpMode && KyoceraAddressBook.IsSupported(Model))
                {
                    try { KyoceraAddressBook.Validate(CopierIp, EntryName, EnglishName, SelectedHost, share,
                                                      scanUser, scanPassword); }
                    catch (ArgumentException ex)
                    { MessageBox.Show(this, ex.Message, "안내"); return; }
                }
                if (!_test && !_ftpMode && XeroxAddressBook.IsSupported(Model))
                {
                    try { XeroxAddressBook.Validate(EntryName, SelectedHost, share, scanUser, scanPassword, false); }
                    catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "안내"); return; }
                }
                // Reached only after every applicable check passes; this closes the modal form
                // with OK.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);

            Button cancel = Theme.Secondary("취소", 304, btnY, 96, 40);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;

            // Called once here so the label shows the waiting text before the scan finishes.
            UpdateInfo();

            // Scan in the background without holding the message loop; only
            // devices answering SNMP are listed.
            Thread th = new Thread(() =>
            {
                // Stays empty if the scan throws, because the empty catch below swallows the
                // error; the callback then offers manual IP entry.
                List<string> items = new List<string>();
                try
                {
                    // 로컬 대상에 SNMP로 복합기를 찾아요.
                    Dictionary<string, DeviceInfo> map = Snmp.Scan(
                        Snmp.LocalTargets(), Settings.SnmpCommunity, 2500, 2);
                    List<DeviceInfo> sindoh = new List<DeviceInfo>();
                    List<DeviceInfo> manual = new List<DeviceInfo>();
                    foreach (DeviceInfo dv in map.Values)
                    {
                        // Devices that do not look like printers are left out entirely.
                        if (!Snmp.LooksLikePrinter(dv)) continue;
                        string up = dv.Combined.ToUpperInvariant();
                        // 신도리코·코니카(bizhub) 문구가 있으면 신도리코 목록으로 모아요.
                        if (up.Contains("SINDOH") || up.Contains("신도리코") ||
                            up.Contains("KONICA") || up.Contains("BIZHUB"))
                            sindoh.Add(dv);
                        else
                            manual.Add(dv);
                    }
                    Comparison<DeviceInfo> byIp = delegate(DeviceInfo a, DeviceInfo b)
                    { return IpKey(a.Ip).CompareTo(IpKey(b.Ip)); };
                    sindoh.Sort(byIp);
                    manual.Sort(byIp);
                    // Sindoh and Konica entries are listed first, then all others; each group is
                    // ordered by IP. The three spaces between IP and model are what Model trims
                    // away.
                    foreach (DeviceInfo dv in sindoh)
                    {
                        string m = SindohModel(dv);
                        items.Add(dv.Ip + "   " + m
                                  + ((_ftpMode && !FtpAddressDialog.Supports(m)) ? ManualTag : ""));
                    }
                    // In FTP mode only FtpAddressDialog.Supports decides the tag. Otherwise a
                    // compatibility note may be added, and the tag is added when none of the five
                    // address-book checks accepts the combined text.
                    foreach (DeviceInfo dv in manual)
                        items.Add(dv.Ip + "   " + dv.ModelText
                                  + (_ftpMode ? (FtpAddressDialog.Supports(dv.ModelText) ? "" : ManualTag)
                                       : ((CanonAddressBook.IsCompatibility(dv.Combined)
                                           ? " [SMB 호환 확인]" : "")
                                          +
                                          ((CanonGxAddressBook.IsSupported(dv.Combined)
                                            || CanonAddressBook.IsSupported(dv.Combined)
                                            || CanonMfSmb.IsSupported(dv.Combined)
                                            || KyoceraAddressBook.IsSupported(dv.Combined)
                                            || XeroxAddressBook.IsSupported(dv.Combined))
                                             ? "" : ManualTag))));
                }
                catch { }

                // BeginInvoke needs the form's window handle; if the form has already closed, it
                // throws and the empty catch drops the results.
                try
                {
                    // Ignore results if the dialog was closed during the scan.
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        // Cleared first so the UpdateInfo calls triggered by the item changes
                        // below no longer show the waiting text.
                        _scanning = false;
                        cbo.Items.Clear();
                        cbo.Enabled = true;
                        ok.Enabled = true;
                        foreach (string it in items) cbo.Items.Add(it);
                        // 이전에 등록한 IP가 있으면 그 항목을 골라 둬요
                        int sel = -1;
                        for (int k = 0; k < items.Count; k++)
                            if (_initialIp.Length > 0
                                && items[k].StartsWith(_initialIp + " ")) sel = k;
                        // Without a saved match, the first entry (the lowest Sindoh IP, if any) is
                        // selected.
                        if (sel < 0 && items.Count > 0) sel = 0;
                        if (items.Count == 0)
                        {
                            // 복합기를 못 찾으면 IP를 직접 입력해요(수동 지원).
                            cbo.DropDownStyle = ComboBoxStyle.DropDown;
                            cbo.Text = _initialIp;
                        }
                        else if (sel >= 0) cbo.SelectedIndex = sel;
                        UpdateInfo();
                        // Focus moves to the name box only in register mode and only when a copier
                        // value is present.
                        if (txtName != null && cbo.Text.Length > 0)
                        {
                            txtName.Focus();
                            txtName.SelectAll();
                        }
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            // The thread starts on Load rather than in the constructor, so the form's handle
            // exists before the callback's BeginInvoke.
            Load += (x, y) => { th.Start(); };
            Shown += delegate
            {
                // At this point the combo still holds the placeholder text, so the name box
                // normally receives focus when the form appears.
                if (txtName != null && cbo.Text.Length > 0)
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
            };
        }

        /// <summary>
        /// 검색 결과의 문구에서 SINDOH 모델코드를 확실히 뽑아요.
        /// (파서가 모델 자리를 잘못 잡아도 IP·모델이 섞이지 않도록)
        /// </summary>
        static string SindohModel(DeviceInfo dv)
        {
            // 모델 자체가 SINDOH로 잡혔으면 그대로 써요.
            if (dv.ModelText.IndexOf("SINDOH", StringComparison.OrdinalIgnoreCase) >= 0)
                return dv.ModelText;

            // 아니면 수집된 문구 전체에서 "SINDOH D500" 같은 형태를 찾아요.
            Match m = Regex.Match(dv.Combined ?? "", "SINDOH\\s+[A-Z]+\\d+\\w*",
                                  RegexOptions.IgnoreCase);
            // The regex needs "SINDOH", whitespace, letters and then digits, for example "SINDOH
            // D500"; without a match the parsed model text is kept.
            return m.Success ? m.Value : dv.ModelText;
        }

        static long IpKey(string ip)
        {
            long v = 0;
            foreach (string p in ip.Split('.'))
            {
                int n; int.TryParse(p, out n);
                v = v * 256 + n;
            }
            return v;
        }

        void UpdateInfo()
        {
            if (_scanning)
            {
                lblInfo.Text = "복합기 검색중 잠시만 기다려주세요";
                return;
            }
            // Applies only after a scan that found nothing and while the editable box is still
            // empty.
            if (cbo.DropDownStyle == ComboBoxStyle.DropDown && cbo.Items.Count == 0 && cbo.Text.Length == 0)
            { lblInfo.Text = "복합기를 찾지 못했어요. 복합기 IP를 직접 입력해 주세요."; return; }
            string copier = CopierIp;
            // A blank value is allowed in test mode (only this PC is checked); in register mode it
            // only prompts for a choice.
            if (copier.Length == 0) { lblInfo.Text = _test ? "비워 두면 이 PC만 점검해요." : "목록에서 고르거나 직접 입력하세요."; return; }
            // 받을 PC 목록이 없으면 복합기 IP에 맞는 PC 주소를 써요.
            string targetHost = cboHost == null
                ? CopierAbbr.PcIpFor(copier) : SelectedHost;
            // The FTP text joins host, port and share directly, for example "pc:21" followed by
            // the share.
            lblInfo.Text = _ftpMode
                ? "FTP 목적지: " + targetHost + ":" + _ftpPort + _share
                : "이 PC: " + Environment.MachineName
                  + " · 목적지: \\\\" + targetHost + "\\" + _share;
        }
    }

    /// <summary>
    /// FTP 복합기 주소록 등록 화면.
    /// 자동 등록을 지원하지 않는 복합기는 직접 등록 대상으로 표시해요.
    /// </summary>
    class FtpAddressDialog : CopierPickDialog
    {
        /// <summary>N500 모델인지 판단해요.</summary>
        internal static bool IsN500Model(string model)
        {
            // Word boundaries keep model names that only contain "N500" inside a longer token from
            // matching.
            return Regex.IsMatch(model ?? "", "\\bN500\\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Decides which models FTP mode can register automatically: Kyocera, N500, Sindoh D,
        /// Xerox, or a model with "C3326" as a separate word. CopierPickDialog uses it both to
        /// label list entries and in IsAuto.
        /// </summary>
        internal static bool Supports(string model)
        {
            return KyoceraAddressBook.IsSupported(model)
                || IsN500Model(model)
                || CopierAbbr.IsSindohDModel(model)
                || XeroxAddressBook.IsSupported(model)
                || Regex.IsMatch(model ?? "", "\\bC3326\\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// These read-only views repeat the base checks on the chosen entry's Model, so they are
        /// meaningful only after the dialog has closed with a selection.
        /// </summary>
        public string Host { get { return SelectedHost; } }
        public bool AutoRegister { get { return IsAuto; } }
        public bool IsN500 { get { return IsN500Model(Model); } }
        public bool IsSindohD { get { return CopierAbbr.IsSindohDModel(Model); } }
        public bool IsXerox { get { return XeroxAddressBook.IsSupported(Model); } }
        public bool IsKyocera { get { return KyoceraAddressBook.IsSupported(Model); } }
        /// <summary>
        /// Plain case-insensitive substring test, not a word-boundary match.
        /// </summary>
        public bool IsMa3500 { get { return Model.IndexOf("MA3500cifx", StringComparison.OrdinalIgnoreCase) >= 0; } }

        /// <summary>
        /// Always opens in FTP register mode with no preselected copier or name; root becomes the
        /// share and host the preselected receiving PC.
        /// </summary>
        public FtpAddressDialog(string host, int port, string user, string pass, string root)
            : base(root, false, "", "", user, pass, true, port, host)
        {
        }
    }
}
