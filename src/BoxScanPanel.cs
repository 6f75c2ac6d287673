/*
 * Builds a two-card panel that helps a user reach scan documents stored in a copier's box. The
 * left card picks a brand row and a copier address, and the right card shows three step rows plus
 * the web and test buttons. The selected brand sets the guide text, which buttons are enabled and
 * the URL template. Any brand or address change calls ResetReady, which clears _readyUrl and
 * disables the web and test buttons until the prepare button validates the address again.
 * Connection tests, the WMI port lookup, box creation and utility download run on background
 * threads, and each hands its outcome to a delegate passed to _shell.UI that updates a step row
 * and re-enables the controls disabled before the thread started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Management;

namespace PrinterSetup
{
    internal class BoxScanPanel : ScanPanelBase
    {
        // 제조사별 박스 유틸/스캔 이름 변경 — {ip} 는 선택한 복합기 주소로 치환
        private static readonly string[][] Brands = new string[][] {
            new string[] { "신도리코", "sindoh", "http://{ip}/", "1. 웹 화면에서 [박스] 메뉴를 엽니다.\r\n2. 사용자 박스를 선택하고 박스 비밀번호를 넣습니다.\r\n3. 문서를 선택해 [다운로드] 합니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "캐논", "canon", "http://{ip}/", "1. 원격 UI에 로그인합니다. (안 열리면 http://IP:8000)\r\n2. [박스에 접근] → 사용자 박스를 선택합니다.\r\n3. 파일을 선택해 PC로 내려받습니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "교세라", "kyocera", "http://{ip}/", "1. Command Center RX에 접속합니다.\r\n2. [문서 박스] → [사용자 박스]를 엽니다.\r\n3. 문서를 선택해 [다운로드] 합니다.\r\n\r\n※ 관리자 로그인이 필요할 수 있어요." },
            new string[] { "후지필름(제록스)", "fujifilm", "http://{ip}/", "1. 인터넷 서비스(웹 화면)에 접속합니다.\r\n2. [스캔] 또는 [폴더/메일박스] 메뉴를 엽니다.\r\n3. 폴더를 선택해 문서를 내려받습니다.\r\n\r\n※ 박스 유틸리티를 설치하면 PC에서 바로 꺼낼 수 있어요." },
            new string[] { "HP", "hp", "http://{ip}/", "HP 복합기는 대부분 박스 기능이 없어요.\r\nSMB 또는 E-MAIL 스캔을 사용해 주세요." },
        };

        private readonly ComboBox cboBrand, cboIp;
        private readonly TextBox txtGuide;
        private readonly Button btnWeb, btnTool, btnShort, btnRun, btnTest, btnCreate;
        private readonly StepRow stepFolder, stepAbbr, stepTest;
        /// <summary>
        /// Set only by the prepare button after Url() accepts the address, and cleared by
        /// ResetReady on any brand or address change; TestConnection does nothing while it is null.
        /// </summary>
        private string _readyUrl;

        public BoxScanPanel(MainForm shell) : base(shell)
        {
            var left = Theme.CardPanel(20, 4, 440, 466);
            Controls.Add(left);
            var right = Theme.CardPanel(476, 4, 504, 466);
            Controls.Add(right);

            left.Controls.Add(L("BOX 스캔 · 복합기 박스 문서 가져오기", 20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
            left.Controls.Add(L("복합기 안의 박스에 저장된 스캔 문서를\r\nPC에서 꺼내 볼 수 있게 연결합니다.", 20, 50, Theme.F(9.5f), Theme.Muted));

            left.Controls.Add(L("제조사", 20, 108, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            cboBrand = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(126, 104), Width = 296 };
            foreach (var b in Brands) cboBrand.Items.Add(b[0]);
            // The index is set before the handler on the next line is attached, so UpdateGuide
            // does not run here while txtGuide and the step rows are still null; it runs once
            // explicitly near the end of the constructor.
            cboBrand.SelectedIndex = 0;
            cboBrand.SelectedIndexChanged += (s, e) => UpdateGuide();
            left.Controls.Add(cboBrand);

            left.Controls.Add(L("복합기 IP", 20, 148, Theme.F(9.5f, FontStyle.Bold), Theme.Text));
            // DropDown style lets the user type an address that is not in the list; the list
            // itself is filled later by LoadIps.
            cboIp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(126, 144), Width = 296 };
            left.Controls.Add(cboIp);
            left.Controls.Add(L("설치된 복합기 IP를 선택하거나 직접 입력하세요.", 126, 172, Theme.F(8.5f), Theme.Muted));

            btnWeb = Theme.Secondary("박스 웹 화면 열기", 20, 404, 226, 46);
            btnWeb.Font = Theme.F(10.5f, FontStyle.Bold);
            // Stays disabled until the prepare button succeeds, and ResetReady turns it off again.
            btnWeb.Enabled = false;
            btnWeb.Click += (s, e) => OpenWeb();
            right.Controls.Add(btnWeb);
            btnTool = Theme.Secondary("박스 유틸리티 설치·실행", 20, 214, 400, 42);
            btnTool.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTool.Click += (s, e) => RunTool();
            left.Controls.Add(btnTool);

            btnShort = Theme.Secondary("바탕화면에 '복합기 박스' 바로가기 만들기", 20, 266, 400, 42);
            btnShort.Click += (s, e) =>
            {
                var u = Url();
                // Url() has already shown its own message when it returns null, so the handler
                // just stops.
                if (u == null) return;
                MessageBox.Show(this, ScanCommon.Shortcut("복합기 박스", u) ? "바탕화면에 '복합기 박스' 바로가기를 만들었어요." : "바로가기를 만들지 못했어요.", "안내");
            };
            left.Controls.Add(btnShort);

            var btnGuide = Theme.Secondary("제조사별 사용 방법 보기", 20, 318, 195, 42);
            btnGuide.Click += (s, e) => MessageBox.Show(this, txtGuide.Text, "박스 사용 방법");
            left.Controls.Add(btnGuide);
            btnCreate = Theme.Secondary("박스 만들기 (신도리코 D)", 225, 318, 195, 42);
            btnCreate.Click += (s, e) => CreateBox();
            left.Controls.Add(btnCreate);
            left.Controls.Add(L("· 박스 비밀번호는 복합기 담당자에게 확인해 주세요.", 20, 376, Theme.F(9f), Theme.Muted));

            btnRun = Theme.Primary("박스 연결 준비", 20, 404, 400, 46);
            btnRun.Font = Theme.F(12f, FontStyle.Bold);
            btnRun.Click += (s, e) =>
            {
                var u = Url();
                if (u == null) return;
                // OpenWeb does not read this field; it rebuilds the URL from the current text each
                // time.
                _readyUrl = u;
                stepFolder.Set(2, "선택한 복합기: " + cboIp.Text.Trim() + "\r\n제조사: " + Cur[0]);
                stepAbbr.Set(0, "[박스 웹 화면 열기]에서 문서를 내려받으세요.");
                stepTest.Set(0, "[연결 테스트]로 복합기 웹 응답을 확인해 주세요.");
                btnWeb.Enabled = btnTest.Enabled = true;
            };
            left.Controls.Add(btnRun);

            right.Controls.Add(L("진행 상태", 20, 18, Theme.F(13, FontStyle.Bold), Theme.Text));
            // Holds the guide text that the guide button displays in a message box.
            txtGuide = new TextBox();
            stepFolder = new StepRow("1", "박스 연결 준비", 20, 58);
            stepAbbr = new StepRow("2", "박스 문서 가져오기", 20, 150);
            stepTest = new StepRow("3", "연결 테스트", 20, 242);
            stepTest.DetailHeight = 120;
            foreach (var row in new[] { stepFolder, stepAbbr, stepTest }) row.AddTo(right);
            stepFolder.Set(0, "제조사·복합기 IP를 선택하고 [박스 연결 준비]를 누르세요.");
            stepAbbr.Set(0, "복합기 박스 문서는 웹 화면에서 내려받습니다.");
            stepTest.Set(0, "복합기 웹 응답을 확인합니다. 박스 인증·문서 수신은 직접 확인하세요.");
            btnTest = Theme.Secondary("연결 테스트", 258, 404, 226, 46);
            btnTest.Font = Theme.F(10.5f, FontStyle.Bold);
            btnTest.Enabled = false;
            btnTest.Click += (s, e) => TestConnection();
            right.Controls.Add(btnTest);

            // Wired last so ResetReady finds the step rows and buttons built; a selection made by
            // LoadIps also fires it.
            cboIp.TextChanged += (s, e) => ResetReady();
            UpdateGuide();
            Load += (s, e) => LoadIps();
        }

        /// <summary>
        /// Math.Max maps a SelectedIndex of -1 to row 0, so Cur never indexes out of range.
        /// </summary>
        private string[] Cur { get { return Brands[Math.Max(0, cboBrand.SelectedIndex)]; } }

        private void UpdateGuide()
        {
            txtGuide.Text = "\r\n[" + Cur[0] + "]\r\n\r\n" + Cur[3];
            btnTool.Enabled = Cur[1] != "hp";
            // The null check keeps this call harmless if it runs before btnCreate is assigned.
            if (btnCreate != null) btnCreate.Enabled = Cur[1] == "sindoh";
            ResetReady();
        }

        private void ResetReady()
        {
            _readyUrl = null;
            // Without the step rows there is nothing to reset beyond the URL.
            if (stepFolder == null) return;
            stepFolder.Set(0, "제조사·복합기 IP를 선택하고 [박스 연결 준비]를 누르세요.");
            stepAbbr.Set(0, "복합기 박스 문서는 웹 화면에서 내려받습니다.");
            stepTest.Set(0, "복합기 웹 응답을 확인합니다. 박스 인증·문서 수신은 직접 확인하세요.");
            btnWeb.Enabled = btnTest.Enabled = false;
        }

        private void TestConnection()
        {
            if (_readyUrl == null) return;
            var url = _readyUrl;
            // The combos are locked as well, so a TextChanged cannot reset _readyUrl or re-enable
            // buttons while the request is running.
            btnTest.Enabled = btnRun.Enabled = btnWeb.Enabled = false;
            cboBrand.Enabled = cboIp.Enabled = false;
            stepTest.Set(1, "복합기 웹 응답 확인 중...");
            var th = new Thread(() =>
            {
                string error = null;
                try
                {
                    // Only a successful response counts. An HTTP error status, for example 401
                    // from a login page, makes GetResponse throw a WebException, and its message
                    // is reported as the failure.
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Proxy = null;
                    // Both limits are 8000 ms. The response is disposed at once without reading
                    // its body.
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    using (var resp = req.GetResponse()) { }
                }
                catch (Exception ex) { error = ex.Message; }
                _shell.UI(delegate
                {
                    // On success the row gets state 2 with the fixed message, and on failure it
                    // gets state 3 with the exception text.
                    stepTest.Set(error == null ? 2 : 3,
                        error ?? "복합기 웹 연결 정상.\r\n박스 인증·문서 다운로드는 웹 화면에서 직접 확인하세요.");
                    btnRun.Enabled = btnTest.Enabled = btnWeb.Enabled = true;
                    cboBrand.Enabled = cboIp.Enabled = true;
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        private void LoadIps()
        {
            if (_shell == null) return;
            var th = new Thread(() =>
            {
                var ips = new List<string>();
                try
                {
                    // Reads the host address of every TCP/IP printer port registered in WMI.
                    using (var s = new ManagementObjectSearcher("SELECT HostAddress FROM Win32_TCPIPPrinterPort"))
                        foreach (ManagementObject o in s.Get())
                        {
                            var ip = Convert.ToString(o["HostAddress"]).Trim();
                            if (ip.Length > 0 && !ips.Contains(ip)) ips.Add(ip);
                        }
                }
                catch { }
                // If the WMI query throws, the list stays empty and this callback adds nothing.
                _shell.UI(delegate
                {
                    foreach (var ip in ips) cboIp.Items.Add(ip);
                    // The first address is auto-selected only when the field is empty, so typed
                    // text is kept. Selecting it fires TextChanged and so ResetReady.
                    if (cboIp.Text.Length == 0 && ips.Count > 0) cboIp.SelectedIndex = 0;
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        private string Url()
        {
            var ip = cboIp.Text.Trim();
            if (!Regex.IsMatch(ip, @"^[A-Za-z0-9.\-]{3,}$"))
            { MessageBox.Show(this, "복합기 IP를 입력해 주세요. (예: 192.168.0.100)", "안내"); return null; }
            return Cur[2].Replace("{ip}", ip);
        }

        private void CreateBox()
        {
            var ip = cboIp.Text.Trim();
            IPAddress addr;
            // This check is stricter than Url(): only an IPv4 literal passes, so "printer01" is
            // rejected here although the regex in Url() accepts it.
            if (!IPAddress.TryParse(ip, out addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            {
                MessageBox.Show(this, "복합기 IP를 입력해 주세요. (예: 192.168.0.100)", "안내");
                return;
            }
            string boxName;
            string boxPassword;
            using (var dialog = new DSeriesBoxDialog())
            {
                // Cancelling returns before any control is disabled, so nothing needs restoring.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                boxName = dialog.BoxName;
                boxPassword = dialog.Password;
            }
            btnCreate.Enabled = btnRun.Enabled = btnTool.Enabled = cboBrand.Enabled = cboIp.Enabled = false;
            stepAbbr.Set(1, ip + " 복합기에 박스를 만드는 중...");
            var th = new Thread(() =>
            {
                string number = null, model = "", error = null;
                try
                {
                    // Logger.Write is handed in as the progress callback, and the model text comes
                    // back through the out parameter.
                    number = CopierAbbr.CreateDSeriesBox(ip, boxName, boxPassword, _shell.Logger.Write, out model);
                }
                catch (Exception ex) { error = ex.Message; }
                _shell.Logger.Write(error == null
                    ? "박스 만들기 완료: " + ip + ", 이름 " + boxName + ", 번호 " + number
                    : "박스 만들기 실패: " + error);
                _shell.UI(delegate
                {
                    if (error == null)
                        stepAbbr.Set(2, model + " (" + ip + ") 공유 박스 [" + boxName + "]"
                            + (number.Length > 0 ? " 번호 " + number : "")
                            + " 만들기 완료\r\n" + (boxPassword.Length > 0 ? "박스 암호를 사용자에게 알려 주세요." : "암호 없는 박스예요."));
                    else
                        stepAbbr.Set(3, error);
                    // Restores the enable rules from UpdateGuide using the brand now selected; the
                    // web and test buttons are left as they were.
                    btnCreate.Enabled = Cur[1] == "sindoh";
                    btnRun.Enabled = cboBrand.Enabled = cboIp.Enabled = true;
                    btnTool.Enabled = Cur[1] != "hp";
                });
            });
            th.IsBackground = true; th.Start();
        }

        private void OpenWeb()
        {
            var u = Url();
            if (u == null) return;
            try
            {
                // A URL string passed to Process.Start goes to the shell, which opens it with the
                // default handler.
                Process.Start(u);
                stepAbbr.Set(4, "박스 웹 화면을 열었어요. 문서를 직접 내려받으세요.\r\n박스 문서 수신을 자동 확인한 결과는 아닙니다.");
            }
            catch (Exception ex)
            { MessageBox.Show(this, "웹 화면을 열지 못했어요.\r\n브라우저에서 " + u + " 로 접속해 주세요.\r\n\r\n(" + ex.Message + ")", "안내"); }
        }

        private void RunTool()
        {
            // Key and brand are read before the thread starts, and the brand combo is disabled for
            // the whole download, so the row cannot change underneath it.
            var key = Cur[1]; var brand = Cur[0];
            // The relative path asked of each server, for example "tools/box_<key>.zip".
            var file = "tools/box_" + key + ".zip";
            btnTool.Enabled = cboBrand.Enabled = false; btnTool.Text = "박스 유틸리티 받는 중...";
            var th = new Thread(() =>
            {
                string err = null, exe = null;
                try
                {
                    var sources = new List<string>();
                    // The catalog's server is tried first, then each configured server not already
                    // listed.
                    if (_shell.Catalog != null && _shell.Catalog.ServerUrl != null) sources.Add(_shell.Catalog.ServerUrl);
                    foreach (var s in Settings.ServerUrls) if (!sources.Contains(s)) sources.Add(s);
                    var temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup\\tools\\box_" + key);
                    Directory.CreateDirectory(temp);
                    var zip = Path.Combine(temp, "box_" + key + ".zip");
                    bool ok = false;
                    foreach (var baseUrl in sources)
                    {
                        // The first successful download stops the loop, and err keeps the message
                        // of the most recent failure.
                        try { Downloader.DownloadFile(baseUrl, file, zip, null); ok = true; break; }
                        catch (Exception e) { err = e.Message; }
                    }
                    // When every source fails, or there are none, the message quotes the file path
                    // and the last download error.
                    if (!ok) throw new Exception(brand + " 박스 유틸리티가 아직 준비되지 않았어요.\r\n고객센터(" + Settings.Phone + ")로 연락 주세요.\r\n\r\n(" + file + " : " + err + ")");
                    var dir = Path.Combine(temp, "files");
                    // The previous extraction is removed so FindSetup cannot pick a stale
                    // executable; if the delete fails, extraction still proceeds.
                    if (Directory.Exists(dir)) { try { Directory.Delete(dir, true); } catch { } }
                    Printing.SafeExtract(zip, dir);
                    exe = FindSetup(dir);
                    if (exe == null) throw new Exception("받은 파일 안에서 실행 파일을 찾지 못했어요.");
                    // Clears a message left by an earlier source that failed before a later one
                    // succeeded, so the callback does not treat the run as an error.
                    err = null;
                }
                catch (Exception ex) { err = ex.Message; }
                _shell.UI(delegate
                {
                    // The button label and state are restored before the error check, so they are
                    // reset on both paths.
                    btnTool.Text = "박스 유틸리티 설치·실행"; btnTool.Enabled = Cur[1] != "hp"; cboBrand.Enabled = true;
                    if (err != null) { MessageBox.Show(this, err, "박스 유틸리티"); return; }
                    // A Win32Exception with native code 1223 is ignored silently; any other launch
                    // failure is shown.
                    try
                    {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                        _shell.Logger.Write("박스 유틸리티 실행: " + brand + " (" + Path.GetFileName(exe) + ")");
                    }
                    catch (System.ComponentModel.Win32Exception we) { if (we.NativeErrorCode != 1223) MessageBox.Show(this, "실행하지 못했어요: " + we.Message, "박스 유틸리티"); }
                });
            });
            th.IsBackground = true; th.Start();
        }
        /// <summary>
        /// Searches every file under dir in three passes. The first pass looks for setup.exe, then
        /// install.exe, then autorun.exe, with names compared case-insensitively. If none of these
        /// is found, it returns the first .exe or .msi, and otherwise null.
        /// </summary>
        private static string FindSetup(string dir)
        {
            var all = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            foreach (var pat in new[] { "setup.exe", "install.exe", "autorun.exe" })
                foreach (var f in all) if (Path.GetFileName(f).Equals(pat, StringComparison.OrdinalIgnoreCase)) return f;
            // The fallback takes whichever matching file GetFiles lists first.
            foreach (var f in all) if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
    }
}
