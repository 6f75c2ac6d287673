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
