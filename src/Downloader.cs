using System;
using System.IO;
using System.Net;
using System.Text;

namespace PrinterSetup
{
    /// <summary>Files and small texts from the driver server. Failures come out as Korean messages.</summary>
    static class Downloader
    {
        /// <summary>
        /// Downloads to "target.part" first and moves it into place only when complete, so a broken download
        /// never leaves a file that looks finished. A file the server does not have gives FileNotFoundException.
        /// </summary>
        public static void DownloadFile(string baseUrl, string relativeFile, string targetFile, Action<int> progress)
        {
            string part = targetFile + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFile)));
                using (HttpWebResponse resp = (HttpWebResponse)Request(Join(baseUrl, relativeFile)).GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = File.Create(part))
                {
                    long total = resp.ContentLength, got = 0;
                    byte[] buffer = new byte[65536];
                    int n, shown = -1;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        got += n;
                        if (progress != null && total > 0 && got * 100 / total != shown) progress(shown = (int)(got * 100 / total));
                    }
                    if (total > 0 && got != total) throw new IOException("받는 도중 연결이 끊겼어요.");
                }
                if (File.Exists(targetFile)) File.Delete(targetFile);
                File.Move(part, targetFile);
            }
            catch (Exception ex)
            {
                try { File.Delete(part); } catch { }
                throw Failure(relativeFile, ex);
            }
        }

        /// <summary>
        /// A vendor tool from the driver server: tools/&lt;name&gt;.zip from the first server that has it, unpacked under
        /// the per-user tools folder. Answers its installer: setup.exe, else the first .exe or .msi.
        /// </summary>
        internal static string Tool(string name, string title)
        {
            string file = "tools/" + name + ".zip";
            string temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "tools", name);
            string zip = Path.Combine(temp, name + ".zip"), dir = Path.Combine(temp, "files");
            Directory.CreateDirectory(temp);
            string error = "드라이버 서버 주소가 설정돼 있지 않아요.";
            bool ok = false;
            foreach (string server in Settings.ServerUrls)
            {
                try { DownloadFile(server, file, zip, null); ok = true; break; }
                catch (Exception ex) { error = ex.Message; }
            }
            if (!ok) throw new Exception(title + "를 받지 못했어요. 고객센터(" + Settings.Phone + ")로 연락 주세요.\r\n(" + file + " : " + error + ")");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Printing.SafeExtract(zip, dir);
            string[] all = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            foreach (string f in all) if (Path.GetFileName(f).Equals("setup.exe", StringComparison.OrdinalIgnoreCase)) return f;
            foreach (string f in all) if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return f;
            throw new Exception("받은 파일 안에서 " + title + " 설치 프로그램을 찾지 못했어요.");
        }

        /// <summary>GET (form null) or POST of a form, answering the body as text.</summary>
        internal static string Text(string url, string form)
        {
            try
            {
                HttpWebRequest req = Request(url);
                if (form != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(form);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (Exception ex) { throw Failure(url, ex); }
        }

        internal static string Join(string baseUrl, string relative)
        {
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        static HttpWebRequest Request(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // A server that does not answer must not hold the screen for the default 100 seconds.
            req.Timeout = req.ReadWriteTimeout = 15000;
            return req;
        }

        static Exception Failure(string what, Exception ex)
        {
            WebException we = ex as WebException;
            HttpWebResponse resp = we != null ? we.Response as HttpWebResponse : null;
            if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                return new FileNotFoundException("서버에 " + what + " 파일이 없어요.");
            if (resp != null)
                return new IOException(what + " 요청을 서버가 거절했어요. (" + (int)resp.StatusCode + ")");
            return new IOException(what + " 을(를) 받지 못했어요. (" + ex.Message + ")", ex);
        }
    }
}
