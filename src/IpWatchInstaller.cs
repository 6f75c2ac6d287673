using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PrinterSetup
{
    /// <summary>
    /// The scheduled task that runs this exe with /watch (IpWatch) at logon and whenever a network
    /// connects, so the copiers' entries follow this PC's new IP.
    /// </summary>
    static class IpWatchInstaller
    {
        const string TaskName = "MELTATRASetup IP Watch";
        static readonly XNamespace T = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // NetworkProfile event 10000: a network has connected (after a DHCP change, a new network ...).
        const string NetworkConnected = "<QueryList><Query Id=\"0\" Path=\"Microsoft-Windows-NetworkProfile/Operational\"><Select Path=\"Microsoft-Windows-NetworkProfile/Operational\">"
            + "*[System[Provider[@Name='Microsoft-Windows-NetworkProfile'] and EventID=10000]]</Select></Query></QueryList>";

        /// <summary>
        /// Never throws: the copier's entry is already made and no caller reacts to a failure
        /// (FtpScanPanel calls this on a worker thread outside any try), so a failure is logged.
        /// </summary>
        public static void Install(Action<string> log)
        {
            string file = null;
            try
            {
                string user = WindowsIdentity.GetCurrent().Name;
                file = Path.GetTempFileName();
                // schtasks reads the task XML as UTF-16.
                using (StreamWriter w = new StreamWriter(file, false, Encoding.Unicode)) Definition(Application.ExecutablePath, user).Save(w);
                // /F replaces the task of this name: running this again leaves one task with the same definition.
                ScanCommon.Run("schtasks", "/Create /TN \"" + TaskName + "\" /XML \"" + file + "\" /F");
                log("IP 자동 변경 작업 등록: " + TaskName + " (로그인·네트워크 연결 때 " + Application.ExecutablePath + " /watch)");
            }
            catch (Exception ex) { log("IP 자동 변경 작업을 등록하지 못했어요: " + ex.Message); }
            finally { try { if (file != null) File.Delete(file); } catch (IOException) { } }
        }

        static XDocument Definition(string exe, string user)
        {
            return new XDocument(new XElement(T + "Task", new XAttribute("version", "1.2"),
                new XElement(T + "RegistrationInfo", new XElement(T + "Description", "PC의 IP가 바뀌면 복합기 주소록의 PC 주소를 새 IP로 바꿉니다.")),
                new XElement(T + "Triggers",
                    new XElement(T + "LogonTrigger", new XElement(T + "Enabled", "true"), new XElement(T + "UserId", user)),
                    new XElement(T + "EventTrigger", new XElement(T + "Enabled", "true"), new XElement(T + "Subscription", NetworkConnected))),
                // The exe asks for administrator rights; the highest run level gives them without a prompt.
                new XElement(T + "Principals", new XElement(T + "Principal", new XAttribute("id", "Author"),
                    new XElement(T + "UserId", user), new XElement(T + "LogonType", "InteractiveToken"), new XElement(T + "RunLevel", "HighestAvailable"))),
                new XElement(T + "Settings",
                    // A trigger during a run waits for it rather than being dropped, so the last IP wins.
                    new XElement(T + "MultipleInstancesPolicy", "Queue"),
                    new XElement(T + "DisallowStartIfOnBatteries", "false"),
                    new XElement(T + "StopIfGoingOnBatteries", "false"),
                    new XElement(T + "ExecutionTimeLimit", "PT1H")),
                new XElement(T + "Actions", new XAttribute("Context", "Author"),
                    new XElement(T + "Exec", new XElement(T + "Command", exe), new XElement(T + "Arguments", "/watch")))));
        }
    }
}
