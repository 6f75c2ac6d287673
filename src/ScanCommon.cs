using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace PrinterSetup
{
    /// <summary>What the SMB, FTP and BOX screens share on this PC: the scan account, the folder, the firewall, the desktop shortcut.</summary>
    static class ScanCommon
    {
        /// <summary>
        /// A desktop shortcut: a web address becomes an Internet shortcut (.url, a text file any system reads), a folder a
        /// shell link (.lnk) made by Windows' own shell. False when it can't be made.
        /// </summary>
        public static bool Shortcut(string name, string target)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Uri uri;
                if (Uri.TryCreate(target, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Directory.CreateDirectory(desktop);
                    File.WriteAllText(Path.Combine(desktop, name + ".url"), "[InternetShortcut]\r\nURL=" + uri.AbsoluteUri + "\r\n");
                    return true;
                }
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                object link = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, Path.Combine(desktop, name + ".lnk"));
                Call(link, "TargetPath", BindingFlags.SetProperty, target);
                Call(link, "Save", BindingFlags.InvokeMethod);
                return true;
            }
            catch { return false; }
        }

        static object Call(object com, string member, BindingFlags how, params object[] args)
        {
            return com.GetType().InvokeMember(member, how, null, com, args);
        }

        /// <summary>0: no such local account, 1: the password matches, 2: the account has another password.</summary>
        public static int CheckUser(string user, string pass)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user))
            {
                if (found == null) return 0;
                return ctx.ValidateCredentials(user, pass) ? 1 : 2;
            }
        }

        public static void ResetPassword(string user, string pass)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user))
            {
                if (found == null) throw new Exception("'" + user + "' 계정이 이 PC에 없어요.");
                found.SetPassword(pass);
                found.Save();
            }
        }

        /// <summary>The local scan account, created with the given password when missing (an existing one was checked by the screen).</summary>
        internal static void EnsureUser(string user, string pass, Action<string> log)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var found = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, user))
            {
                if (found != null) { log("스캔 계정 있음: " + user); return; }
                // A copier cannot answer a password change, so the password never expires and only an admin changes it.
                using (var created = new UserPrincipal(ctx, user, pass, true) { PasswordNeverExpires = true, UserCannotChangePassword = true, Description = "MELTATRA 스캔 전용 계정" })
                    created.Save();
                log("스캔 계정 만듦: " + user);
            }
        }

        /// <summary>The folder, with the scan account's right to add, change and delete files in it.</summary>
        internal static void PrepareFolder(string path, string user, Action<string> log)
        {
            var dir = Directory.CreateDirectory(path);
            DirectorySecurity acl = dir.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(Environment.MachineName, user), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            dir.SetAccessControl(acl);
            log("저장 폴더 권한: " + path + " ← " + user + " 수정");
        }

        /// <summary>One inbound TCP rule under our own name, replaced on every run so it never doubles up.</summary>
        internal static void OpenFirewall(string rule, string ports, Action<string> log)
        {
            try { Run("netsh", "advfirewall firewall delete rule name=\"" + rule + "\""); } catch { }
            Run("netsh", "advfirewall firewall add rule name=\"" + rule + "\" dir=in action=allow protocol=TCP localport=" + ports + " profile=any");
            log("방화벽 허용: " + rule + " (TCP " + ports + ")");
        }

        /// <summary>Runs a Windows command tool and returns what it printed; an exit code other than 0 (and alsoOk) throws with that text.</summary>
        internal static string Run(string file, string args, params int[] alsoOk)
        {
            // Console tools print in the OEM code page (949 on Korean Windows).
            Encoding oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = oem, StandardErrorEncoding = oem };
            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output = (output + error.Result).Trim();
                if (p.ExitCode != 0 && Array.IndexOf(alsoOk, p.ExitCode) < 0) throw new Exception(Path.GetFileName(file) + " 명령이 실패했어요 (" + p.ExitCode + "): " + output);
                return output;
            }
        }
    }
}
