/*
 * Adds an SMB scan destination to a Canon GX7000 address book by driving a Canon folder-setting
 * tool's windows through Win32 window handles and control IDs. Register validates the input,
 * confirms the model over SNMP, and opens the tool through CanonQutConnection. It waits for the
 * destination list, answering an admin password prompt at most once with the serial number read
 * over SNMP. It then fills and connection-tests a new entry and checks that the existing rows are
 * unchanged. Finally it saves to the device, reloads the list and reopens the entry to compare
 * every field except the password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
namespace PrinterSetup {
    internal static class CanonGxSmb {
        private delegate bool EnumProc(IntPtr hwnd, IntPtr arg);
        /// <summary>
        /// The callback returns true to keep enumerating, so every top-level window is visited.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr arg);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int show);
        /// <summary>
        /// ReadSerial queries this OID, and the value it returns is the only password tried at the
        /// admin prompt.
        /// </summary>
        internal const string SerialOid = "1.3.6.1.2.1.43.5.1.1.17.1";
        internal static void Validate(string copier, string name, string host, string share, string user, string password){
            IPAddress ip;
            if(!IPAddress.TryParse(copier, out ip) || ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip) || ip.GetAddressBytes()[0]==0 || ip.GetAddressBytes()[0]>=224) throw new ArgumentException("캐논 복합기의 IPv4 주소를 확인해 주세요.");
            if(!Regex.IsMatch(name??"", "^[\\x21-\\x7E][\\x20-\\x7E]{0,15}$") || name.Trim()!=name) throw new ArgumentException("GX7000 주소록 이름은 영문·숫자·기호 1~16자로 입력해 주세요.");
            if(!Regex.IsMatch(host??"", "^[A-Za-z0-9][A-Za-z0-9.\\-]{0,252}$") || !Regex.IsMatch(share??"", "^[A-Za-z0-9_.$-]{1,40}$") || !Regex.IsMatch(user??"", "^[A-Za-z0-9_.-]{1,20}$") || string.IsNullOrEmpty(password)) throw new ArgumentException("스캔 받을 PC·공유 이름·기존 계정 암호를 확인해 주세요.");
        }
        /// <summary>
        /// Sends one GET with community "public" and request id 7123, with a 3-second receive
        /// timeout. A reply counts only if it comes from the copier, parses, carries id 7123 and
        /// matches four capitals plus five digits, for example "ABCD12345". Anything else throws
        /// IOException.
        /// </summary>
        internal static string ReadSerial(string copier){ using(var u=new UdpClient()){u.Client.ReceiveTimeout=3000; u.Connect(IPAddress.Parse(copier),161); var req=Snmp.BuildGet("public",7123,SerialOid); u.Send(req,req.Length); var peer=new IPEndPoint(IPAddress.Any,0); var d=u.Receive(ref peer); int requestId; string value; if(!peer.Address.Equals(IPAddress.Parse(copier)) || !Snmp.TryParse(d,d.Length,out requestId,out value) || requestId!=7123 || !Regex.IsMatch(value??"","^[A-Z]{4}[0-9]{5}$")) throw new IOException("이 장비의 초기 암호용 일련번호를 확인하지 못했어요."); return value; } }
        /// <summary>
        /// Collects the handles of all top-level windows owned by pid, in enumeration order.
        /// </summary>
        internal static List<IntPtr> Windows(int pid){var found=new List<IntPtr>(); EnumWindows((h,a)=>{int p; GetWindowThreadProcessId(h,out p); if(p==pid) found.Add(h); return true;},IntPtr.Zero); return found;}
        /// <summary>
        /// Maps the control type to a Win32 class name, and every type other than Edit, Button and
        /// List becomes "Static". A non-numeric id throws FormatException.
        /// </summary>
        private static CanonNativeWindow Find(CanonNativeWindow root,string id,ControlType type){ return root.Find(int.Parse(id), type==ControlType.Edit?"Edit":type==ControlType.Button?"Button":type==ControlType.List?"SysListView32":"Static"); }
        private static CanonNativeWindow WithControl(int pid,string id,ControlType type){foreach(var h in Windows(pid)){var w=new CanonNativeWindow(h); if(Find(w,id,type)!=null) return w;} return null;}
        /// <summary>
        /// Skips any window that has edit 1019, so the entry form is never taken for the login
        /// prompt even if it contains a password box.
        /// </summary>
        private static CanonNativeWindow AuthWindow(int pid){foreach(var h in Windows(pid)){ var w=new CanonNativeWindow(h); if(Find(w,"1019",ControlType.Edit)==null && w.PasswordBox()!=null) return w;} return null;}
        /// <summary>
        /// Polls every 150 ms. ElementNotAvailableException is swallowed because a window can close
        /// mid-poll, while other exceptions end the wait at once. The main-window wait in Register
        /// relies on this to abort on a second password prompt.
        /// </summary>
        internal static T Wait<T>(Func<T> get,string message,int milliseconds=20000) where T:class { var sw=Stopwatch.StartNew(); while(sw.ElapsedMilliseconds<milliseconds){ try{ var value=get(); if(value!=null) return value;}catch(ElementNotAvailableException){} Thread.Sleep(150);} throw new IOException(message); }
        /// <summary>
        /// Requires the parent to be enabled as well as the button, which keeps the click from
        /// landing while a modal dialog still blocks the parent.
        /// </summary>
        private static void Click(CanonNativeWindow root,string id,int milliseconds=15000){ var button=Wait(()=>{ var b=Find(root,id,ControlType.Button); return b!=null && b.Enabled && root.Enabled ? b : null; }, "캐논 도구의 예상 버튼("+id+")이 준비되지 않았어요. 자동 저장을 중단했습니다.", milliseconds); button.Click(); }
        private static void Write(CanonNativeWindow edit,string value){ if(edit==null) throw new IOException("캐논 입력칸을 확인하지 못했어요."); edit.SetText(value); }
        private static string Read(CanonNativeWindow root,string id){var e=Find(root,id,ControlType.Edit); if(e==null) throw new IOException("캐논 저장값을 확인하지 못했어요."); return e.Text;}
        private static List<string[]> Rows(CanonNativeWindow main){var list=Find(main,"1005",ControlType.List); if(list==null) throw new IOException("캐논 대상 폴더 목록을 확인하지 못했어요."); return list.Rows();}
        /// <summary>
        /// Rejects a duplicate name regardless of case and refuses at 10 or more rows. With 9 rows
        /// the check passes, and the add makes 10.
        /// </summary>
        internal static void CheckNewDestination(IEnumerable<string[]> rows,string name){var list=rows.ToList(); if(list.Any(r=>r.Length<2)) throw new IOException("주소록 목록 형식을 확인하지 못했어요."); if(list.Any(r=>r[0].Equals(name,StringComparison.OrdinalIgnoreCase))) throw new IOException("같은 이름의 캐논 대상 폴더가 이미 있어요. 기존 설정을 보존하기 위해 자동 등록을 중단했습니다."); if(list.Count>=10) throw new IOException("캐논 대상 폴더가 10개 등록되어 있어요. 기존 항목은 삭제하지 않았습니다.");}
        /// <summary>
        /// Compares sorted "name\npath" keys. After must have exactly one more row than before, and
        /// exactly one row with the exact name and a case-insensitive path match. The remaining
        /// rows must equal before exactly. Before {A,B} and after {A,B,new} gives true, while a
        /// renamed B gives false.
        /// </summary>
        internal static bool Preserved(IEnumerable<string[]> before,IEnumerable<string[]> after,string name,string path){var old=before.Select(r=>r[0]+"\n"+r[1]).OrderBy(s=>s,StringComparer.Ordinal).ToArray(); var all=after.ToList(); if(all.Count!=old.Length+1 || all.Count(r=>r[0]==name && r[1].Equals(path,StringComparison.OrdinalIgnoreCase))!=1) return false; return old.SequenceEqual(all.Where(r=>!(r[0]==name && r[1].Equals(path,StringComparison.OrdinalIgnoreCase))).Select(r=>r[0]+"\n" + r[1]).OrderBy(s=>s,StringComparer.Ordinal));}
        /// <summary>
        /// Skips the entry form and the main list window, and returns the first other window whose
        /// 65535 static has non-blank text.
        /// </summary>
        internal static CanonNativeWindow ResultDialog(IEnumerable<CanonNativeWindow> roots){foreach(var root in roots){ if(Find(root,"1019",ControlType.Edit)!=null || Find(root,"1005",ControlType.List)!=null) continue; var text=Find(root,"65535",ControlType.Text); if(text!=null && !string.IsNullOrWhiteSpace(text.Text)) return root;} return null;}
        /// <summary>
        /// Waits up to 45 s for a result window. If its text lacks the expected phrase, the
        /// exception carries the tool's own message.
        /// </summary>
        private static CanonNativeWindow Success(int pid,string expected){var w=Wait(()=>ResultDialog(Windows(pid).Select(h=>new CanonNativeWindow(h))),"캐논 연결·저장 결과를 확인하지 못했어요.",45000);var message=Find(w,"65535",ControlType.Text).Text; if(message.IndexOf(expected,StringComparison.OrdinalIgnoreCase)<0) throw new IOException("캐논 "+(expected=="연결 테스트에 성공"?"연결 테스트":"저장")+" 성공 응답이 없어 중단했습니다.\r\n캐논 안내: "+message.Trim()); return w;}
        /// <summary>
        /// Waiting for the dialog to disappear keeps the next Success call from finding the same
        /// stale window.
        /// </summary>
        private static void Acknowledge(CanonNativeWindow dialog){Click(dialog,"2",15000); Wait(()=>dialog.Exists ? null : new object(), "캐논 결과 안내창이 닫히지 않아 다음 저장을 진행하지 않았어요.", 20000);}
        public static string Register(string copier,string name,string host,string share,string user,string password,Action<string> log){
            Validate(copier,name,host,share,user,password); string tool=CanonToolbox.FindInstalled();
            if(tool==null) throw new IOException("캐논 도구를 먼저 설치해 주세요. [캐논 GX7000 도구 함께 설치·열기]로 설치할 수 있습니다.");
            // An already running cnfsuapp process stops registration before any change.
            if(Process.GetProcessesByName("cnfsuapp").Length>0) throw new IOException("열려 있는 캐논 Folder Setting Utility를 닫고 다시 눌러 주세요. 입력 중인 설정은 변경하지 않았어요.");
            var device=Snmp.Query(copier,"public"); if(device==null || !CanonGxAddressBook.IsSupported(device.Combined)) throw new IOException("선택 IP에서 GX7000 장비를 확인하지 못해 등록하지 않았어요.");
            // A host equal to this machine's name or a local address gets a machine-qualified
            // account; host PC01 with user scan gives "PC01\scan". saved marks that the list check
            // passed, and requested marks that the device save was acknowledged.
            string path="\\\\"+host+"\\"+share,localUser=(host.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase)||Snmp.LocalAddresses().Contains(host))?Environment.MachineName+"\\"+user:user; string serial=null; CanonNativeWindow dialog=null; bool saved=false,requested=false; string stage="시작";
            using(var qut=CanonQutConnection.Open(tool,copier,log)) using(Process folder=qut.Folder) {
            if(folder==null) throw new IOException("캐논 폴더 설정을 시작하지 못했어요.");
            // From the moment canHide is set, every 40 ms all windows of the tool are hidden
            // (ShowWindow 0). Failures inside the timer are ignored.
            int canHide=0; using(var hideTimer=new Timer(_=>{try{if(Volatile.Read(ref canHide)!=0) foreach(var candidate in Windows(folder.Id)) ShowWindow(candidate,0);}catch{}},null,0,40)) try {
            bool authAttempted=false; stage="초기화"; log("GX7000 자동 등록: 최소화로 시작, 설정 컨트롤 초기화 대기 (PID "+folder.Id+")");
            // Each poll prefers the enabled folder list. Otherwise it answers the password prompt
            // exactly once with the SNMP serial. A second prompt throws instead of retrying, which
            // avoids repeated failed admin logins. A #32770 dialog with text, other than the main
            // window with its labels, is surfaced as the tool's own error.
            var main=Wait(()=>{var existing=WithControl(folder.Id,"1005",ControlType.List); if(existing!=null && existing.Enabled){ Interlocked.Exchange(ref canHide,1); return existing;} var auth=AuthWindow(folder.Id); if(auth!=null){ if(authAttempted) throw new IOException("일련번호로 관리자 인증에 실패했어요. 재시도하지 않았습니다. 장비에 설정한 관리자 암호가 필요합니다."); authAttempted=true; stage="관리자 인증"; Interlocked.Exchange(ref canHide,1); serial=ReadSerial(copier); var pass=auth.PasswordBox(); Write(pass,serial); var ok=auth.ButtonNamed("OK")??auth.ButtonNamed("확인"); if(ok==null) throw new IOException("관리자 인증 확인 버튼을 확인하지 못해 중단했습니다."); ok.Click(); log("선택 GX7000 장비의 초기 관리자 암호를 한 번 시도했습니다. 암호 값은 기록하지 않습니다."); Wait(()=>AuthWindow(folder.Id)==null ? new object() : null,"일련번호 관리자 인증이 완료되지 않았어요. 재시도하지 않았습니다.",10000);} var explicitError=ResultDialog(Windows(folder.Id).Where(h=>CanonNativeWindow.ClassName(h)=="#32770").Select(h=>new CanonNativeWindow(h))); if(explicitError!=null){var errorText=Find(explicitError,"65535",ControlType.Text).Text; if(!string.IsNullOrWhiteSpace(errorText)) throw new IOException("캐논 안내: "+errorText);}
                return null;
            }, "캐논 장비 설정 화면을 확인하지 못했어요.", 45000); serial=null;
            stage="주소록 목록 확인"; log("GX7000 자동 등록: 설정 컨트롤 확인 완료");
            // This snapshot is the baseline for both Preserved checks.
            var before=Rows(main); CheckNewDestination(before,name);
            Click(main,"1008");
            stage="주소록 입력";
            dialog=Wait(()=>WithControl(folder.Id,"1019",ControlType.Edit),"캐논 신규 대상 폴더 양식을 찾지 못했어요.");
            // Edit 1032 is written empty, and the read-back checks that it stays empty.
            Write(Find(dialog,"1019",ControlType.Edit),name); Write(Find(dialog,"1020",ControlType.Edit),path); Write(Find(dialog,"1022",ControlType.Edit),localUser); Write(Find(dialog,"1023",ControlType.Edit),password); Write(Find(dialog,"1032",ControlType.Edit),"");
            // Edit 1023 is not read back; only the other fields are compared.
            if(Read(dialog,"1019")!=name || Read(dialog,"1020")!=path || Read(dialog,"1022")!=localUser || Read(dialog,"1032")!="") throw new IOException("주소록 입력값이 일치하지 않아 저장하지 않았어요.");
            // Button 1037 starts the connection test, whose outcome arrives as a result dialog.
            Click(dialog,"1037");
            stage="연결 테스트";
            Acknowledge(Success(folder.Id,"연결 테스트에 성공"));
            // Button 1 closes the form. The list check runs only after the form is gone.
            Click(dialog,"1"); Wait(()=>WithControl(folder.Id,"1019",ControlType.Edit)==null? new object():null,"캐논 대상 폴더 추가를 확인하지 못했어요.");
            dialog=null;
            // The list is verified before the device save, so an unexpected change never reaches
            // the printer.
            if(!Preserved(before,Rows(main),name,path)) throw new IOException("대상 폴더 목록이 예상과 달라 프린터에 저장하지 않았어요.");
            saved=true;
            stage="장비 저장";
            // After this click a failure reports that a save may already have happened.
            Click(main,"1014");
            Acknowledge(Success(folder.Id,"설정이 완료"));
            requested=true;
            // After clicking 1001 and a short pause, the code waits until the main window is
            // enabled again, no dialog-class window remains and the reloaded list still passes
            // Preserved.
            Click(main,"1001"); stage="저장 후 다시 읽기"; Thread.Sleep(800);
            Wait(()=>{
                bool ready=main.Enabled && !Windows(folder.Id).Any(h=>CanonNativeWindow.ClassName(h)=="#32770") && Preserved(before,Rows(main),name,path);
                return ready ? new object() : null;
            },"저장 후 주소록을 다시 읽어 확인하지 못했어요.",45000);
            var reopen=Find(main,"1005",ControlType.List); var after=reopen.Rows();
            // The row is found by exact name so that the entry reopened through button 1009 is the
            // new one.
            var found=after.FindIndex(r=>r[0]==name); if(found<0) throw new IOException("저장된 항목을 확인하기 위해 선택하지 못했어요.");
            reopen.SelectRow(found);
            Click(main,"1009"); dialog=Wait(()=>WithControl(folder.Id,"1019",ControlType.Edit),"저장된 항목을 PIN 없이 다시 열지 못했어요.");
            bool reread=Read(dialog,"1019")==name && Read(dialog,"1020")==path && Read(dialog,"1022")==localUser && Read(dialog,"1032")=="";
            // The form is cancelled before throwing so it does not stay open on a mismatch.
            Click(dialog,"2"); dialog=null; if(!reread) throw new IOException("다시 읽은 대상 폴더 또는 PIN 설정이 입력값과 달라요.");
            Click(main,"1036");
            log("GX7000 SMB 저장 및 다시 읽기 확인: "+copier+" / "+name+" / "+path+" (기존 항목 보존, PIN 없음)");
            return "Canon GX7000 series";
            } catch(Exception ex){ Interlocked.Exchange(ref canHide,0);
            // Disposing the timer and waiting up to 3 s for pending callbacks keeps a late hide
            // from running after the windows are shown again.
            using(var exited=new ManualResetEvent(false)) if(hideTimer.Dispose(exited) && exited.WaitOne(3000)){}
            // The typed password is blanked before cancelling only while no save was requested.
            // Errors here are ignored so the original failure is still reported.
            if(!requested && dialog!=null) try{ Write(Find(dialog,"1023",ControlType.Edit),""); Click(dialog,"2",2000); }catch{}
            foreach(var h in Windows(folder.Id)) ShowWindow(h,5);
            // The password and serial are removed from the message before it is logged or
            // rethrown.
            string diagnostic=ex.Message; foreach(var secret in new[]{password,serial}) if(!string.IsNullOrEmpty(secret)) diagnostic=diagnostic.Replace(secret,"[암호 숨김]");
            log("GX7000 자동 등록 중단 단계: "+stage+", 대상 프로세스 종료="+folder.HasExited+", 창 종류="+string.Join(",",Windows(folder.Id).Select(CanonNativeWindow.ClassName).ToArray()));
            // The stage prefix and the saved warning tell the user whether the device may already
            // hold the entry.
            throw new IOException("["+stage+"] "+(saved ?"장비 저장 요청 후 확인이 끝나지 않았어요. 같은 항목을 다시 추가하기 전에 장비에서 확인해 주세요.\r\n":"")+diagnostic);
            } finally { serial=null; password=null; }
            }
        }
    }
}
