using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>The FTP [연결 테스트]: log in the way a copier does (passive), upload a file to the root, find it in the folder.</summary>
    static class FtpConnectionTest
    {
        /// <summary>Test files start with this, so the receive history can leave them out.</summary>
        internal const string TestPrefix = "MELTATRA_FTP_TEST_";

        /// <summary>Null when all went through; otherwise a short Korean cause. Never throws: worker threads call it.</summary>
        public static string Check(string host, int port, string localPath, string user, string pass, string root)
        {
            string name = TestPrefix + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            string local = Path.Combine(localPath, name);
            var control = new TcpClient();
            Reply ftp = null;
            try
            {
                if (!Connected(control, host, port)) return "FTP 서버(" + host + ":" + port + ")에 연결되지 않아요. 서버가 켜져 있는지, 방화벽에서 포트가 열려 있는지 확인해 주세요.";
                ftp = new Reply(control);
                if (ftp.Read() != 220) return "FTP 서버가 접속을 받지 않아요: " + ftp.Text;
                int code = ftp.Send("USER " + user);
                if (code == 331) code = ftp.Send("PASS " + pass);
                if (code != 230) return "FTP 로그인에 실패했어요. 계정과 비밀번호를 확인해 주세요. (" + ftp.Text + ")";
                ftp.Send("TYPE I");
                if (ftp.Send("CWD " + root) != 250) return "FTP 경로(" + root + ")를 열 수 없어요. (" + ftp.Text + ")";
                Match pasv = Regex.Match(ftp.Send("PASV") == 227 ? ftp.Text : "", @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
                if (!pasv.Success) return "FTP 서버가 수동(PASV) 모드를 받지 않아요. (" + ftp.Text + ")";
                using (var data = new TcpClient())
                {
                    // Servers behind NAT announce an address the copier can't reach, so the data port is dialled on the same host.
                    if (!Connected(data, host, int.Parse(pasv.Groups[5].Value) * 256 + int.Parse(pasv.Groups[6].Value)))
                        return "FTP 데이터 연결(수동 모드)이 안 돼요. 방화벽에서 FTP 서버의 수동 포트를 열어 주세요.";
                    code = ftp.Send("STOR " + name);
                    if (code != 150 && code != 125) return "시험 파일을 올리지 못했어요. 스캔 계정의 쓰기 권한을 확인해 주세요. (" + ftp.Text + ")";
                    byte[] body = Encoding.ASCII.GetBytes("MELTATRA FTP test");
                    data.GetStream().Write(body, 0, body.Length);
                }
                code = ftp.Read();
                if (code != 226 && code != 250) return "시험 파일 저장이 끝나지 않았어요. (" + ftp.Text + ")";
                for (int i = 0; i < 15 && !File.Exists(local); i++) Thread.Sleep(200);
                if (!File.Exists(local)) return "올린 시험 파일이 저장 폴더(" + localPath + ")에 보이지 않아요. FTP 서버의 폴더 설정을 확인해 주세요.";
                return null;
            }
            catch (Exception ex) { return "FTP 연결 확인 중 오류가 났어요: " + ex.Message; }
            finally
            {
                try { if (ftp != null) { ftp.Send("DELE " + name); ftp.Send("QUIT"); } } catch { }
                try { File.Delete(local); } catch { }
                control.Close();
            }
        }

        static bool Connected(TcpClient client, string host, int port)
        {
            try { return client.ConnectAsync(host, port).Wait(5000) && client.Connected; }
            catch { return false; }
        }

        /// <summary>The control connection: sends a command, reads the (possibly multi-line) reply.</summary>
        class Reply
        {
            readonly StreamReader _in;
            readonly Stream _out;
            public string Text;

            public Reply(TcpClient client)
            {
                client.ReceiveTimeout = 15000;
                _out = client.GetStream();
                _in = new StreamReader(_out, new UTF8Encoding(false));
            }

            public int Send(string command)
            {
                byte[] line = new UTF8Encoding(false).GetBytes(command + "\r\n");
                _out.Write(line, 0, line.Length);
                return Read();
            }

            public int Read()
            {
                Text = _in.ReadLine() ?? "";
                // A multi-line reply ends with the line that repeats the code followed by a space.
                if (Text.Length > 3 && Text[3] == '-')
                    for (string end = Text.Substring(0, 3) + " "; !Text.StartsWith(end); ) Text = _in.ReadLine() ?? end;
                int code;
                return Text.Length >= 3 && int.TryParse(Text.Substring(0, 3), out code) ? code : 0;
            }
        }

        /// <summary>An FTP folder as typed for an existing server: "", "scan\", "/a//b/" give "/", "/scan", "/a/b".</summary>
        public static string FtpExternalPath(string text)
        {
            string[] parts = (text ?? "").Trim().Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A line break would end the FTP command early and send the rest as another command.
            foreach (string part in parts)
                if (part.Trim('.').Length == 0 || Regex.IsMatch(part, "[\\x00-\\x1f]")) throw new Exception("FTP 경로를 확인해 주세요. (예: / 또는 /scan)");
            return "/" + string.Join("/", parts);
        }
    }
}
