using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterSetup {
internal sealed class CanonQutConnection : IDisposable {
    internal Process Folder;
    private Process qut;
    private Timer hide;
    private int qutPid;
    private bool keepVisible;
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int show);

    internal static int TargetRow(IList<string[]> rows, string ip) {
        int result = - 1;
        // A row matches only on an exact IP text in column 1. A second match, or a match whose
        // model in column 0 is unsupported, aborts instead of guessing. The result is -1 when
        // there is no match.
        for (int i = 0; i < rows.Count; i++) if (rows[i].Length >= 2 && rows[i][1] == ip) {
            if (result >= 0 || !CanonGxAddressBook.IsSupported(rows[i][0])) throw new IOException("QUT의 선택 IP가 중복되거나 GX7000 기종이 아니어서 중단했습니다.");
            result = i;
        }
        return result;
    }
    private static CanonNativeWindow Root(int pid, int id, string kind) {
        foreach (IntPtr w in CanonGxSmb.Windows(pid)) { CanonNativeWindow win = new CanonNativeWindow(w); if (win.Find(id, kind) != null) return win; }
        return null;
    }
    private static T Wait<T>(Func<T> get, string message, int timeout = 30000) where T : class {
        return CanonGxSmb.Wait(get, message, timeout);
    }
    private static void Click(CanonNativeWindow root, int id) {
        CanonNativeWindow button = root.Find(id, "Button"); if (button == null) throw new IOException("QUT 설정 버튼을 확인하지 못했어요."); button.Click();
    }
    private static List<string[]> Table(CanonNativeWindow root, int id, int columns) {
        CanonNativeWindow list = root.Find(id, "SysListView32"); if (list == null) throw new IOException("QUT 장비 목록을 확인하지 못했어요."); return list.TableRows(128, columns);
    }
    /// <summary>
    /// Cells are joined with a newline, which the cell texts are not expected to contain, so
    /// distinct rows yield distinct keys.
    /// </summary>
    private static string Key(string[] row) { return string.Join("\n", row); }
    private static bool SameExisting(List<string[]> before, List<string[]> after, string ip) {
        // The addition is accepted only when exactly one new row carries the IP and every earlier
        // row is still present unchanged. Rows are compared as order-independent multisets.
        if (after.Count != before.Count + 1 || after.Count(r => r[1] == ip) != 1) return false;
        return before.Select(Key).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(after.Where(r => r[1] != ip).Select(Key).OrderBy(x => x, StringComparer.Ordinal));
    }

    internal static CanonQutConnection Open(string installed, string ip, Action<string> log) {
        CanonQutConnection result = new CanonQutConnection();
        try {
            Process[] owned = Process.GetProcessesByName("cnqtbapp");
            if (owned.Length > 1) throw new IOException("QUT가 여러 개 실행 중입니다. 하나만 남기고 다시 진행해 주세요.");
            result.qut = owned.Length == 1 ? owned[0] : Process.Start(new ProcessStartInfo(installed) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized, WorkingDirectory = Path.GetDirectoryName(installed) });
            // A process started just now lists its modules only once it has come up.
            if (owned.Length == 0 && result.qut != null) result.qut.WaitForInputIdle(45000);
            // The running process must come from the installed path. An instance already running
            // from elsewhere is refused, not driven.
            if (result.qut == null || !Path.GetFullPath(result.qut.MainModule.FileName).Equals(Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase)) throw new IOException("공식 QUT 실행 경로를 확인하지 못했습니다.");
            int pid = result.qut.Id; result.qutPid = pid;
            bool initialDismissed = false;
            // The first startup dialog is dismissed only once, and that poll returns null so
            // waiting continues until the main list is enabled. A dialog that reappears is not
            // clicked again.
            CanonNativeWindow main = Wait(() => { CanonNativeWindow dialog = Root(pid, 1372, "Button"); if (dialog != null && !initialDismissed) { initialDismissed = true; Click(dialog, 1372); return null; } CanonNativeWindow home = Root(pid, 1008, "SysListView32"); return home != null && home.Enabled ? home : null; }, "QUT 초기 화면을 확인하지 못했어요. 열린 QUT 설정창을 닫고 다시 진행해 주세요.", 45000);
            // Every 40 ms all windows of the utility are hidden, because it keeps opening new
            // ones. Errors are swallowed so a window closing mid-enumeration cannot kill the timer
            // thread.
            result.hide = new Timer(delegate(object ignored) { try { foreach (IntPtr w in CanonGxSmb.Windows(pid)) ShowWindow(w, 0); } catch { } }, null, 0, 40);
            List<string[]> before = Table(main, 1008, 3);
            int target = TargetRow(before, ip);
            if (target < 0) {
                log("GX7000 QUT: 선택 IP를 공식 검색으로 추가합니다.");
                Click(main, 1023);
                CanonNativeWindow manager = Wait(() => Root(pid, 1300, "SysListView32"), "QUT 프린터 관리 창을 열지 못했어요.");
                Click(manager, 1301);
                CanonNativeWindow search = Wait(() => Root(pid, 1331, "ComboBox"), "QUT IP 검색 창을 열지 못했어요.");
                CanonNativeWindow method = search.Find(1331, "ComboBox"); if (method == null) throw new IOException("QUT 검색 방식 컨트롤을 확인하지 못했어요.");
                method.SelectIpv4();
                CanonNativeWindow address = Wait(() => { CanonNativeWindow control = search.Find(1337, null); return control != null && control.Enabled ? control : null; }, "QUT IPv4 입력칸이 준비되지 않았어요.");
                log("GX7000 QUT: IP 입력 컨트롤=" + CanonNativeWindow.ClassName(address.Handle));
                address.SetIpAddress(ip);
                if (address.ReadIpAddress() != ip) throw new IOException("QUT 검색 IP가 선택값과 다릅니다.");
                Click(search, 1332);
                // The search button being enabled again marks the end of the search. The target IP
                // must also be in the results, and a duplicate there throws through TargetRow.
                Wait(() => { CanonNativeWindow go = search.Find(1332, "Button"); return go != null && go.Enabled && TargetRow(Table(search, 1330, 2), ip) >= 0 ? new object() : null; }, "QUT에서 선택 IP를 검색하지 못했어요.", 45000);
                List<string[]> found = Table(search, 1330, 2);
                int row = TargetRow(found, ip);
                search.Find(1330, "SysListView32").CheckRow(row);
                Wait(() => search.Find(1, "Button").Enabled ? new object() : null, "QUT 검색 결과를 추가할 수 없어요.");
                Click(search, 1);
                // The search dialog closes only after the utility finishes reading the device,
                // hence the longer timeout.
                Wait(() => search.Exists ? null : new object(), "QUT 장비 정보 읽기가 끝나지 않았어요.", 45000);
                Wait(() => manager.Enabled && SameExisting(before, Table(manager, 1300, 3), ip) ? new object() : null, "QUT 장비 추가 후 기존 목록 보존을 확인하지 못했어요.");
                Click(manager, 1304);
                Wait(() => main.Enabled && TargetRow(Table(main, 1008, 3), ip) >= 0 ? new object() : null, "QUT 메인 목록에서 선택 장비를 확인하지 못했어요.");
                // The row index is taken again from the main list because adding a device can
                // reorder it.
                target = TargetRow(Table(main, 1008, 3), ip);
            }
            main.Find(1008, "SysListView32").SelectRow(target);
            Wait(() => main.Find(1008, "SysListView32").SelectedRow == target && main.Find(1012, "Button") != null && main.Find(1012, "Button").Enabled ? new object() : null, "QUT 장비 선택을 확인하지 못했어요.");
            List<string[]> verified = Table(main, 1008, 3);
            // The table is read again after selection so that a list that changed between
            // selecting and clicking does not open folder settings for another device.
            if (TargetRow(verified, ip) != main.Find(1008, "SysListView32").SelectedRow) throw new IOException("QUT 선택 IP가 바뀌어 폴더 설정을 열지 않았어요.");
            log("GX7000 QUT: 선택 IP 확인 후 공식 대상 폴더 설정 실행 (" + ip + ")");
            Click(main, 1012);
            // More than one instance of the folder tool makes it impossible to tell which one was
            // launched here, so this aborts.
            result.Folder = Wait(() => { Process[] tools = Process.GetProcessesByName("cnfsuapp"); if (tools.Length > 1) throw new IOException("캐논 폴더 설정 도구가 여러 개 실행되어 중단했어요."); return tools.Length == 1 ? tools[0] : null; }, "QUT에서 폴더 설정 도구를 시작하지 못했어요.");
            result.Folder.WaitForInputIdle(45000);
            string expected = Path.Combine(Path.GetDirectoryName(installed), "Folder Setting Utility\\cnfsuapp.exe");
            if (!Path.GetFullPath(result.Folder.MainModule.FileName).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) throw new IOException("QUT가 시작한 폴더 도구 경로를 확인하지 못했어요.");
            return result;
        } catch {
            // On failure the utility's windows are restored so the user can see and close whatever
            // dialog is left open.
            result.Reveal(); result.Dispose(); throw;
        }
    }
    private void StopHiding() {
        if (hide == null) return;
        // Dispose(WaitHandle) lets any running callback finish, so no hide call lands after Reveal
        // shows the windows. The wait is bounded to 3 s.
        using (ManualResetEvent stopped = new ManualResetEvent(false)) if (hide.Dispose(stopped)) stopped.WaitOne(3000);
        hide = null;
    }
    private void Reveal() {
        keepVisible = true; StopHiding();
        if (qutPid > 0) foreach (IntPtr w in CanonGxSmb.Windows(qutPid)) ShowWindow(w, 5);
    }
    public void Dispose() {
        StopHiding();
        if (Folder != null) Folder.Dispose();
        if (qut != null) {
            // On success the windows are minimized rather than left hidden, so the utility stays
            // reachable from the taskbar.
            if (!keepVisible && !qut.HasExited) foreach (IntPtr w in CanonGxSmb.Windows(qutPid)) ShowWindow(w, 7);
            qut.Dispose(); qut = null;
        }
    }
}

}
