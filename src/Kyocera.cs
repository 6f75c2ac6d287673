/*
 * Drives two device-setup surfaces for a scanner folder. KyoceraBrowser starts a private headless
 * or visible browser, connects to its DevTools WebSocket, and sends commands through one blocking
 * request/response loop; Open must run before Navigate, Evaluate or Click, and Dispose closes the
 * browser and deletes the temporary profile. When a device certificate was approved, every script
 * run first checks that the page origin and the served certificate still match that approval.
 * KyoceraFolderSetup uses UI Automation on the installed settings utility to create or overwrite
 * entry 001 with a local folder, then reopens the saved settings twice to confirm the stored
 * value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;

namespace PrinterSetup
{
    sealed class KyoceraBrowser : IDisposable, IKyoceraBrowser, IKyoceraPointer
    {
        /// <summary>
        /// Set by Open and used by every Call; null until Open connects and again after Dispose.
        /// </summary>
        ClientWebSocket socket;
        Process browser;
        string profile;
        /// <summary>
        /// Null when Prepare returned no approval, which turns off the certificate argument at
        /// launch and the origin and certificate checks in Evaluate.
        /// </summary>
        DeviceCertificateTrust.Approval deviceTrust;
        /// <summary>
        /// Shared counter for outgoing command ids, which lets Call pick its own reply out of
        /// events and dialog replies on the same socket.
        /// </summary>
        int commandId;
        readonly bool visibleWindow;
        readonly Action<string> log;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
        /// <summary>
        /// Holds the message of the latest page dialog seen by Call, whether it was accepted or
        /// declined.
        /// </summary>
        public string LastAlert = "";

        public KyoceraBrowser(bool visibleWindow = false, Action<string> log = null)
        {
            this.visibleWindow = visibleWindow;
            this.log = log;
        }

        /// <summary>
        /// Chrome is looked for only when preferChrome is true, which Open passes as visibleWindow;
        /// otherwise, or when no Chrome is found in the three roots, the Edge lookup decides, and
        /// it throws if Edge is missing too.
        /// </summary>
        internal static string BrowserPath(bool preferChrome)
        {
            if (preferChrome)
            {
                string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
                foreach (string root in roots)
                {
                    string chrome = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
                    if (File.Exists(chrome)) return chrome;
                }
            }
            return EdgePath();
        }

        /// <summary>
        /// Binds remote debugging to loopback on the given port and points the browser at its own
        /// profile folder. certificateArgument is appended as is, so it must be empty or start with
        /// a space, as Open builds it.
        /// </summary>
        internal static string LaunchArguments(int port, string profile, string certificateArgument, bool visible)
        {
            return (visible ? "--new-window --window-size=1200,900 " : "--headless=new ") + "--disable-gpu --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port + " --user-data-dir=\"" + profile + "\"" + " --no-first-run --no-default-browser-check --disable-sync --disable-features=PasswordManagerOnboarding" + certificateArgument + " about:blank";
        }

        public static string EdgePath()
        {
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (string root in roots)
            {
                string edge = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
                if (File.Exists(edge)) return edge;
            }
            throw new InvalidOperationException("Microsoft Edge를 설치한 Windows PC에서 실행해 주세요.");
        }

        public void Open(string address)
        {
            deviceTrust = DeviceCertificateTrust.Prepare(address);
            // Port 0 makes the OS pick a free loopback port; the listener is stopped at once so
            // the browser can bind that number itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A fresh profile per session under the temp folder; Dispose deletes it only when its
            // path still starts with this same prefix.
            profile = Path.Combine(Path.GetTempPath(), "MELTATRA-AddressBook-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(profile, "Default"));
            // Preferences written before launch so the new profile starts with password saving and
            // the credential service turned off.
            File.WriteAllText(Path.Combine(profile, "Default", "Preferences"), "{\"credentials_enable_service\":false,\"profile\":{\"password_manager_enabled\":false}}", Encoding.UTF8);
            string certificateArgument = deviceTrust == null ? "" : " --ignore-certificate-errors-spki-list=" + deviceTrust.Spki;
            string executable = BrowserPath(visibleWindow);
            if (log != null) log("교세라 접속: " + (Path.GetFileName(executable).Equals("chrome.exe", StringComparison.OrdinalIgnoreCase) ? "Chrome" : "Edge") + (visibleWindow ? " 전용 창 표시" : " 자동 접속"));
            ProcessStartInfo info = new ProcessStartInfo(executable, LaunchArguments(port, profile, certificateArgument, visibleWindow)) { UseShellExecute = false, CreateNoWindow = !visibleWindow, WindowStyle = visibleWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden };
            browser = Process.Start(info);
            string debugUrl = null;
            // Polls /json/list up to 100 times, 150 ms apart plus up to 1 s per request, until a
            // target of type page exposes a WebSocket URL. WebExceptions while the browser is
            // still starting are swallowed; any other exception ends Open.
            for (int i = 0; i < 100 && debugUrl == null; i++)
            {
                Thread.Sleep(150);
                try
                {
                    WebRequest request = WebRequest.Create("http://127.0.0.1:" + port + "/json/list");
                    request.Proxy = null;
                    request.Timeout = 1000;
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        foreach (object item in (object[])json.DeserializeObject(reader.ReadToEnd()))
                        {
                            var target = (Dictionary<string, object>)item;
                            if ((string)target["type"] == "page" && target.ContainsKey("webSocketDebuggerUrl")) { debugUrl = (string)target["webSocketDebuggerUrl"]; break; }
                        }
                    }
                }
                catch (WebException) { }
            }
            if (debugUrl == null) throw new InvalidOperationException("복합기 전용 브라우저에 연결할 수 없습니다. 브라우저 설치와 보안 정책을 확인해 주세요.");
            socket = new ClientWebSocket();
            socket.Options.Proxy = null;
            // The connect gets its own 10 s limit, separate from the 20 s limit each Call uses.
            using (CancellationTokenSource cancel = new CancellationTokenSource(10000)) socket.ConnectAsync(new Uri(debugUrl), cancel.Token).GetAwaiter().GetResult();
            // Page events are needed so Call sees javascriptDialogOpening, and Network must be on
            // for the Network.getCertificate call in Evaluate.
            Call("Page.enable", new Dictionary<string, object>());
            Call("Network.enable", new Dictionary<string, object>());
            Navigate(address);
        }

        /// <summary>
        /// Sends one DevTools command and blocks until the reply carrying the same id arrives, all
        /// within one 20 s token. Messages in between are events: most are dropped, and page
        /// dialogs are answered on the spot. For example, with commandId at 4 the command goes out
        /// as id 5; a dialog reply uses id 6, and the loop keeps reading until it gets a message
        /// with id 5.
        /// </summary>
        Dictionary<string, object> Call(string method, object parameters)
        {
            int id = ++commandId;
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new { id, method, @params = parameters }));
            using (CancellationTokenSource cancel = new CancellationTokenSource(20000))
            {
                socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                while (true)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        byte[] buffer = new byte[65536]; WebSocketReceiveResult result;
                        // Reassembles a message split over several frames; the 4,000,000-byte cap
                        // matches the serializer's MaxJsonLength, and a Close frame ends the call
                        // with an IOException.
                        do { result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).GetAwaiter().GetResult(); if (result.MessageType == WebSocketMessageType.Close) throw new IOException("브라우저가 닫혔습니다."); stream.Write(buffer, 0, result.Count); if (stream.Length > 4000000) throw new IOException("응답이 너무 큽니다."); } while (!result.EndOfMessage);
                        var message = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(stream.ToArray()));
                        if (message.ContainsKey("method") && Convert.ToString(message["method"]) == "Page.javascriptDialogOpening")
                        {
                            var values = (Dictionary<string, object>)message["params"];
                            // Only alert dialogs are accepted; confirm or any other type is
                            // declined, and the call then throws so the flow stops instead of
                            // going on after an unanswered question.
                            bool accept = Convert.ToString(values["type"]) == "alert";
                            LastAlert = Convert.ToString(values["message"]);
                            byte[] dialogPayload = Encoding.UTF8.GetBytes(json.Serialize(new { id = ++commandId, method = "Page.handleJavaScriptDialog", @params = new { accept } }));
                            socket.SendAsync(new ArraySegment<byte>(dialogPayload), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                            if (!accept) throw new InvalidOperationException("복합기가 추가 확인을 요청했어요. 웹 주소장을 직접 확인해 주세요.");
                            continue;
                        }
                        // Skips events and replies to earlier ids, including the dialog reply just
                        // sent.
                        if (!message.ContainsKey("id") || Convert.ToInt32(message["id"]) != id) continue;
                        if (message.ContainsKey("error")) throw new InvalidOperationException("브라우저 명령이 실패했습니다. 페이지가 이동 중이거나 예상한 화면과 다릅니다.");
                        return (Dictionary<string, object>)message["result"];
                    }
                }
            }
        }

        public void Navigate(string url) { Call("Page.navigate", new { url }); }

        /// <summary>
        /// The script must return a JSON object with numeric x and y; negative, NaN or infinite
        /// values are rejected before any mouse event. A click is a move, a press and a release at
        /// the same point, each sent as its own Call.
        /// </summary>
        public void Click(string coordinates)
        {
            var values = json.Deserialize<Dictionary<string, double>>(Evaluate(coordinates));
            double x = values["x"], y = values["y"];
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y) || x < 0 || y < 0) throw new InvalidOperationException("버튼 위치를 확인하지 못했어요.");
            Call("Input.dispatchMouseEvent", new { type = "mouseMoved", x, y });
            Call("Input.dispatchMouseEvent", new { type = "mousePressed", x, y, button = "left", clickCount = 1 });
            Call("Input.dispatchMouseEvent", new { type = "mouseReleased", x, y, button = "left", clickCount = 1 });
        }

        public string Evaluate(string script)
        {
            // With an approved device, the page must be on exactly the approved origin before any
            // script runs. A blank or opaque origin, as reported for about:blank, returns ""
            // without running the script, and so does an empty certificate chain.
            if (deviceTrust != null)
            {
                var origin = Call("Runtime.evaluate", new { expression = "location.origin", returnByValue = true });
                var originResult = (Dictionary<string, object>)origin["result"];
                string currentOrigin = originResult.ContainsKey("value") ? Convert.ToString(originResult["value"]) : "";
                if (currentOrigin == "" || currentOrigin == "null") return "";
                if (currentOrigin != deviceTrust.Origin) throw new InvalidOperationException("승인한 복합기 주소와 다른 화면이어서 등록을 중단했습니다.");
                var certificates = Call("Network.getCertificate", new { origin = deviceTrust.Origin });
                object raw;
                object[] chain = certificates.TryGetValue("tableNames", out raw) ? raw as object[] : null;
                if (chain == null || chain.Length == 0) return "";
                // Only the first, leaf, certificate of the chain is compared with the approved
                // fingerprint.
                if (!DeviceCertificateTrust.SameCertificate(deviceTrust.Fingerprint, Convert.FromBase64String(Convert.ToString(chain[0])))) throw new InvalidOperationException("브라우저 연결의 인증서가 승인한 인증서와 다릅니다. 주소록을 저장하지 않았습니다.");
            }
            var response = Call("Runtime.evaluate", new { expression = script, returnByValue = true });
            // A script that throws in the page is reported as a wrong-page error; a result with no
            // value property, such as undefined, comes back as "".
            if (response.ContainsKey("exceptionDetails")) throw new InvalidOperationException("예상한 복합기 화면과 다릅니다. 브라우저 화면을 확인해 주세요.");
            var result = (Dictionary<string, object>)response["result"];
            return result.ContainsKey("value") ? Convert.ToString(result["value"]) : "";
        }

        /// <summary>
        /// Tries a polite Browser.close first and ignores its failure, because the socket may
        /// already be closed.
        /// </summary>
        public void Dispose()
        {
            if (socket != null) { try { Call("Browser.close", new { }); } catch { } socket.Dispose(); socket = null; }
            // Waits up to 3 s for the browser to exit, and ends it when it did not, as after a
            // failed Open, so its profile files are free before the folder is deleted.
            if (browser != null) { try { if (!browser.WaitForExit(3000)) { browser.Kill(); browser.WaitForExit(3000); } } catch { } browser.Dispose(); }
            // The prefix check keeps the recursive delete to folders this class created; failures,
            // such as files still locked, are ignored.
            if (profile != null && profile.StartsWith(Path.Combine(Path.GetTempPath(), "MELTATRA-AddressBook-"), StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(profile, true); } catch { } }
        }
    }

    static class KyoceraFolderSetup
    {
        public const string Number = "001";
        /// <summary>
        /// Takes the first whitespace-separated token and parses it as an integer. "001 Scan" gives
        /// 1 and is true, "010" gives 10 and is false, and null or blank gives no token and is
        /// false.
        /// </summary>
        internal static bool IsNumberOne(string name) { string number = (name ?? "").Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(); int value; return int.TryParse(number, out value) && value == 1; }
        internal static bool SameFolder(string a, string b) { try { return LocalScanSettings.SamePath(a, b); } catch { return false; } }
        static AutomationElement Find(AutomationElement parent, string id, ControlType type) { return parent.FindFirst(TreeScope.Descendants, new AndCondition(new PropertyCondition(AutomationElement.AutomationIdProperty, id), new PropertyCondition(AutomationElement.ControlTypeProperty, type))); }
        static AutomationElement Dialog(AutomationElement root, string title) { return root.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, title)); }
        /// <summary>
        /// Polls every 150 ms for up to 12 s until get returns non-null, treating a vanished
        /// element as not yet found, and then throws an Exception with the given message.
        /// </summary>
        static T Wait<T>(Func<T> get, string message) where T : class { var timer = Stopwatch.StartNew(); while (timer.ElapsedMilliseconds < 12000) { try { T value = get(); if (value != null) return value; } catch (ElementNotAvailableException) { } Thread.Sleep(150); } throw new Exception(message); }
        /// <summary>
        /// Waits for the button, but a disabled button or one without the Invoke pattern fails at
        /// once instead of being retried.
        /// </summary>
        static void Click(AutomationElement parent, string id) { var item = Wait(() => Find(parent, id, ControlType.Button), "교세라 설정 버튼을 찾지 못했어요."); object pattern; if (!item.Current.IsEnabled || !item.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) throw new Exception("교세라 설정 버튼을 사용할 수 없어요. 열린 설정창을 닫은 뒤 다시 시도해 주세요."); ((InvokePattern)pattern).Invoke(); }
        static string Read(AutomationElement parent, string id) { var item = Find(parent, id, ControlType.Edit); object pattern; if (item == null || !item.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) throw new Exception("교세라 폴더 입력값을 읽지 못했어요."); return ((ValuePattern)pattern).Current.Value; }
        /// <summary>
        /// Reads the field back after setting it and throws when the text differs, so a silently
        /// ignored write is caught here.
        /// </summary>
        static void Write(AutomationElement parent, string id, string value) { var item = Find(parent, id, ControlType.Edit); object pattern; if (item == null || !item.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) || ((ValuePattern)pattern).Current.IsReadOnly) throw new Exception("교세라 폴더 입력칸을 사용할 수 없어요."); ((ValuePattern)pattern).SetValue(value); if (Read(parent, id) != value) throw new Exception("교세라 폴더 입력값이 반영되지 않았어요."); }
        /// <summary>
        /// Returns null when no list item names entry 1, and throws when two do, so a duplicate is
        /// never edited.
        /// </summary>
        static AutomationElement RowOne(AutomationElement setup) { var rows = Find(setup, "206", ControlType.List); if (rows == null) throw new Exception("교세라 수신 폴더 목록을 읽지 못했어요."); var items = rows.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)); AutomationElement one = null; foreach (AutomationElement item in items) { if (!IsNumberOne(item.Current.Name)) continue; if (one != null) throw new Exception("교세라 001 항목이 중복되어 변경하지 않았어요."); one = item; } return one; }
        /// <summary>
        /// Selects the row, then presses button 203 in the Setup dialog and waits for the Folder
        /// Setting dialog to appear under the main window.
        /// </summary>
        static AutomationElement EditOne(AutomationElement main, AutomationElement setup, AutomationElement row) { object pattern; if (!row.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) throw new Exception("교세라 001 항목을 선택하지 못했어요."); ((SelectionItemPattern)pattern).Select(); Click(setup, "203"); return Wait(() => Dialog(main, "Folder Setting"), "교세라 001 수정 화면을 열지 못했어요."); }
        /// <summary>
        /// Reopens the saved entry and compares its number and folder, closes the dialog with
        /// button 2 and waits until it is gone, and only then throws on a mismatch so no dialog is
        /// left open.
        /// </summary>
        static void Verify(AutomationElement main, AutomationElement setup, string folder) { var row = Wait(() => RowOne(setup), "저장된 교세라 001 항목을 찾지 못했어요."); var detail = EditOne(main, setup, row); bool ok = IsNumberOne(Read(detail, "602")) && SameFolder(Read(detail, "604"), folder); Click(detail, "2"); Wait(() => Dialog(main, "Folder Setting") == null ? main : null, "교세라 확인 화면을 닫지 못했어요."); if (!ok) throw new Exception("저장된 001 폴더가 선택한 저장 폴더와 달라요."); }
        /// <summary>
        /// Runs on the UI Automation tree of the settings utility and either creates entry 001 or
        /// edits the existing one. confirmOverwrite is asked only when the stored folder differs,
        /// and a refusal throws OperationCanceledException. Every failure closes any open Folder
        /// Setting and Setup dialogs with button 2 and rethrows.
        /// </summary>
        public static void Configure(string folder, Func<string, bool> confirmOverwrite, Action<string> log)
        {
            folder = LocalScanSettings.LocalPath(folder);
            string path = FtpExternal.KyoceraSettings();
            if (path == null) throw new Exception("교세라 유틸리티를 먼저 설치해 주세요.");
            // More than one running instance would make the target window unclear, so the run
            // stops; exactly one is reused, and none starts a new one.
            var existing = Process.GetProcessesByName("NsCatConf");
            if (existing.Length > 1) throw new Exception("교세라 설정창이 여러 개 열려 있어요. 하나만 남기고 다시 진행해 주세요.");
            using (var process = existing.Length == 1 ? existing[0] : Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) }))
            {
                if (process == null) throw new Exception("교세라 유틸리티를 실행하지 못했어요.");
                var main = Wait(() => { process.Refresh(); return process.MainWindowHandle == IntPtr.Zero ? null : AutomationElement.FromHandle(process.MainWindowHandle); }, "교세라 유틸리티 화면을 열지 못했어요.");
                // Refuses to work on top of dialogs the user already has open, so their pending
                // input is not changed.
                if (Dialog(main, "Folder Setting") != null || Dialog(main, "Setup") != null) throw new Exception("열려 있는 교세라 Setup / Folder Setting 창을 닫은 뒤 다시 눌러 주세요. 입력 중인 내용은 변경하지 않았어요.");
                AutomationElement setup = null;
                try
                {
                    Click(main, "907"); setup = Wait(() => Dialog(main, "Setup"), "교세라 Setup 화면을 열지 못했어요.");
                    var row = RowOne(setup);
                    AutomationElement detail;
                    // New entries get the number written through button 202; for existing ones the
                    // old folder is read before the number is checked, so it can be shown to
                    // confirmOverwrite.
                    if (row == null) { Click(setup, "202"); detail = Wait(() => Dialog(main, "Folder Setting"), "교세라 NEW 화면을 열지 못했어요."); Write(detail, "602", Number); }
                    else { detail = EditOne(main, setup, row); string old = Read(detail, "604"); if (!IsNumberOne(Read(detail, "602"))) throw new Exception("교세라 001 이외의 항목이 선택되어 중단했어요."); if (!SameFolder(old, folder) && !confirmOverwrite(old)) throw new OperationCanceledException("기존 001 폴더를 유지했어요."); }
                    // The folder is written on both paths, and button 1 then submits the Folder
                    // Setting dialog.
                    Write(detail, "604", folder); Click(detail, "1");
                    Wait(() => Dialog(main, "Folder Setting") == null ? main : null, "교세라 폴더 저장을 확인하지 못했어요. 유틸리티 안내창을 확인해 주세요.");
                    // Setup is set to null right after its closing click so the catch path does
                    // not click a dialog that is already closing.
                    Verify(main, setup, folder); Click(setup, "1"); setup = null; Wait(() => Dialog(main, "Setup") == null ? main : null, "교세라 Setup 저장을 확인하지 못했어요.");
                    // A second Verify on a freshly opened Setup dialog checks what the utility
                    // actually stored, not just what was on screen.
                    Click(main, "907"); setup = Wait(() => Dialog(main, "Setup"), "저장된 교세라 설정을 다시 열지 못했어요."); Verify(main, setup, folder); Click(setup, "2"); setup = null;
                    if (log != null) log("교세라 수신 폴더 001 저장값 확인 완료: " + folder);
                }
                catch { try { AutomationElement folderDialog = Dialog(main, "Folder Setting"); if (folderDialog != null) Click(folderDialog, "2"); if (setup != null) Click(setup, "2"); } catch { } throw; }
            }
        }
    }
}
