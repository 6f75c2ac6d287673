using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>The PC side of [연결 테스트]: the share, port 445, and a file written through the share as the scan account.</summary>
    static class ScanTest
    {
        /// <summary>Null when the PC side is ready; otherwise a short Korean cause. Never throws: a worker thread calls it.</summary>
        public static string PcCheck(string pcIp, string share, string user, string pass, string path, Action<string> log)
        {
            try
            {
                string fail = ShareProblem(share, Native.SharePath(share), path) ?? PortProblem(pcIp);
                if (fail != null) return fail;
                // The IP (not the PC name) lets Windows keep this login apart from the person's own connections.
                string unc = @"\\" + pcIp + @"\" + share;
                Connect(unc, user, pass);
                try { fail = WriteProblem(unc, path); }
                finally { WNetCancelConnection2(unc, 0, true); }
                log("PC 공유 점검 (" + unc + "): " + (fail ?? "정상"));
                return fail;
            }
            catch (Exception ex) { return "PC 점검 중 오류: " + ex.Message; }
        }

        internal static string ShareProblem(string share, string sharedPath, string path)
        {
            if (sharedPath == null) return "'" + share + "' 공유가 없어요. [스캔 폴더 만들기]를 다시 해 주세요.";
            if (!LocalScanSettings.SamePath(sharedPath, path)) return "'" + share + "' 공유가 다른 폴더(" + sharedPath + ")를 가리켜요. [스캔 폴더 만들기]를 다시 해 주세요.";
            return null;
        }

        internal static string PortProblem(string ip)
        {
            using (var client = new TcpClient())
            {
                try { if (client.ConnectAsync(ip, 445).Wait(3000) && client.Connected) return null; }
                catch { }
            }
            return ip + " 의 445 포트(파일 공유)가 응답하지 않아요. 방화벽과 파일 공유 설정을 확인해 주세요.";
        }

        /// <summary>Writes a test file through one folder name and looks for it in the scan folder; both copies are removed.</summary>
        internal static string WriteProblem(string through, string folder)
        {
            string name = "MELTATRA_SMB_TEST_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            string sent = Path.Combine(through, name), local = Path.Combine(folder, name);
            try { File.WriteAllText(sent, "MELTATRA scan test"); }
            catch (Exception ex) { return "스캔 계정으로 공유 폴더에 파일을 쓰지 못했어요: " + ex.Message; }
            try
            {
                for (int i = 0; i < 10 && !File.Exists(local); i++) Thread.Sleep(200);
                return File.Exists(local) ? null : "공유로 쓴 시험 파일이 저장 폴더(" + folder + ")에 보이지 않아요. 공유 경로를 확인해 주세요.";
            }
            finally
            {
                try { File.Delete(sent); } catch { }
                try { File.Delete(local); } catch { }
            }
        }

        static void Connect(string unc, string user, string pass)
        {
            var res = new NetResource { Type = 1, RemoteName = unc };
            int code = WNetAddConnection2(res, pass, user, 0);
            if (code == 1326 || code == 86) throw new Exception("스캔 계정 비밀번호가 맞지 않아요.");
            if (code != 0) throw new Exception("스캔 계정으로 공유에 접속하지 못했어요 (" + code + "): " + new Win32Exception(code).Message);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class NetResource
        {
            public int Scope, Type, DisplayType, Usage;
            public string LocalName, RemoteName, Comment, Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NetResource res, string password, string user, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
