// Stand-in infrastructure: a small HTTP/1.1 server for the stand-in copiers' web interfaces
// (plain or over TLS), written on TcpListener so that each device can own its own 127.0.0.x
// or office address on port 80/443.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Devices
{
    class HttpRequest
    {
        public string Method = "", Path = "", Query = "";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public string BodyText { get { return Encoding.UTF8.GetString(Body); } }
        public string Header(string name) { string v; return Headers.TryGetValue(name, out v) ? v : ""; }

        /// <summary>Form or query fields (application/x-www-form-urlencoded), later names win.</summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (string part in (text ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }
        public Dictionary<string, string> QueryFields { get { return ParseForm(Query); } }
        public Dictionary<string, string> Form { get { return ParseForm(BodyText); } }
        public string Cookie(string name)
        {
            foreach (string c in Header("Cookie").Split(';'))
            {
                int eq = c.IndexOf('=');
                if (eq > 0 && c.Substring(0, eq).Trim() == name) return c.Substring(eq + 1).Trim();
            }
            return null;
        }
    }

    class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public static HttpResponse Text(string text, string type = "text/html; charset=utf-8", int status = 200)
        {
            return new HttpResponse { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text ?? "") };
        }
        public static HttpResponse Redirect(string location)
        {
            var r = new HttpResponse { Status = 302 };
            r.Headers["Location"] = location;
            return r;
        }
        public static HttpResponse NotFound() { return Text("Not Found", "text/plain", 404); }
    }

    class HttpServer
    {
        readonly TcpListener _listener;
        readonly Func<HttpRequest, HttpResponse> _handler;
        readonly X509Certificate2 _certificate;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        volatile bool _stopped;

        public HttpServer(IPAddress ip, int port, Func<HttpRequest, HttpResponse> handler, X509Certificate2 certificate = null)
        {
            _listener = new TcpListener(ip, port);
            _handler = handler;
            _certificate = certificate;
        }

        public void Start()
        {
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        // Open keep-alive connections are closed too, so a device started again on the same address is the one that answers.
        public void Stop()
        {
            _stopped = true;
            try { _listener.Stop(); } catch { }
            lock (_clients) foreach (TcpClient c in _clients) c.Close();
        }

        void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            lock (_clients) _clients.Add(client);
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 15000;
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                    }
                    while (!_stopped)
                    {
                        HttpRequest req = Read(stream);
                        if (req == null) return;
                        HttpResponse resp;
                        try { resp = _handler(req) ?? HttpResponse.NotFound(); }
                        catch (Exception ex) { resp = HttpResponse.Text(ex.Message, "text/plain", 500); }
                        // The request's HTTP version is ignored: an HTTP/1.0 request without
                        // Connection: close is kept open, whereas HTTP/1.0 closes after each
                        // response by default.
                        bool close = req.Header("Connection").Equals("close", StringComparison.OrdinalIgnoreCase);
                        Write(stream, resp, close);
                        if (close) return;
                    }
                }
                catch { }
                finally { lock (_clients) _clients.Remove(client); }
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        static HttpRequest Read(Stream s)
        {
            string first = ReadLine(s);
            if (string.IsNullOrEmpty(first)) return null;
            string[] parts = first.Split(' ');
            if (parts.Length < 2) return null;
            var req = new HttpRequest { Method = parts[0] };
            string target = parts[1];
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            req.Query = q < 0 ? "" : target.Substring(q + 1);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int c = line.IndexOf(':');
                if (c > 0) req.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            int length;
            // Only a Content-Length body is read; unlike a full HTTP/1.1 server, this stub does
            // not decode a chunked request body.
            if (int.TryParse(req.Header("Content-Length"), out length) && length > 0)
            {
                req.Body = new byte[length];
                int read = 0;
                while (read < length) { int n = s.Read(req.Body, read, length - read); if (n <= 0) break; read += n; }
            }
            return req;
        }

        static void Write(Stream s, HttpResponse r, bool close)
        {
            var head = new StringBuilder();
            // Every status other than 200 gets the reason phrase "Status", not its standard one
            // such as "Not Found" or "Found".
            head.Append("HTTP/1.1 ").Append(r.Status).Append(r.Status == 200 ? " OK" : " Status").Append("\r\n");
            head.Append("Content-Type: ").Append(r.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            foreach (var h in r.Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            if (close) head.Append("Connection: close\r\n");
            head.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            s.Write(bytes, 0, bytes.Length);
            s.Write(r.Body, 0, r.Body.Length);
            s.Flush();
        }
    }
}
