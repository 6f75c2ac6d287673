using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>
    /// A copier's own (self-signed) https certificate, approved once by the person and remembered per
    /// origin, so later connections accept that certificate and no other.
    /// </summary>
    static class DeviceCertificateTrust
    {
        internal sealed class Approval
        {
            public string Origin, Fingerprint, Spki;
        }

        // One line per approved origin: "origin fingerprint". Tests point this at their own file.
        internal static string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRASetup", "device-certificates.txt");

        // Asks the person; tests answer through this instead of the message box.
        internal static Func<Approval, bool> Ask = delegate(Approval a)
        {
            return MessageBox.Show("복합기 " + a.Origin + " 의 보안 인증서는 복합기가 스스로 만든 인증서예요.\r\n\r\nSHA-256 지문:\r\n" + a.Fingerprint +
                "\r\n\r\n복합기의 인증서 정보와 같은 지문일 때만 [예]를 눌러 주세요.\r\n승인하면 이 PC에 기억해 두고 다음부터는 묻지 않아요.",
                "복합기 인증서 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        };

        public static Approval Prepare(string address)
        {
            // Plain http has no certificate to approve.
            if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
            Uri uri = new Uri(address);
            byte[] raw = null;
            SslPolicyErrors errors = SslPolicyErrors.None;
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(uri.Host, uri.Port).Wait(10000)) throw new TimeoutException();
                    using (SslStream ssl = new SslStream(tcp.GetStream(), false, delegate(object s, X509Certificate c, X509Chain ch, SslPolicyErrors e)
                    { raw = c == null ? null : c.GetRawCertData(); errors = e; return true; }))
                        ssl.AuthenticateAsClient(uri.Host);
                }
            }
            catch (Exception ex) { throw new WebException("복합기 보안 연결(https)을 열지 못했어요. (" + (ex.InnerException ?? ex).Message + ")", ex); }
            if (raw == null) throw new WebException("복합기 보안 연결(https)에서 인증서를 받지 못했어요.");
            if (errors == SslPolicyErrors.None) return null;

            Approval approval = new Approval { Origin = uri.GetLeftPart(UriPartial.Authority), Fingerprint = Fingerprint(raw) };
            using (SHA256 sha = SHA256.Create()) approval.Spki = Convert.ToBase64String(sha.ComputeHash(PublicKeyInfo(raw)));
            string known = null;
            List<string> lines = File.Exists(StoreFile) ? new List<string>(File.ReadAllLines(StoreFile)) : new List<string>();
            foreach (string line in lines)
                if (line.StartsWith(approval.Origin + " ", StringComparison.Ordinal)) known = line.Substring(approval.Origin.Length + 1);
            if (known == approval.Fingerprint) return approval;
            // A changed certificate is never taken on trust: it may be another machine on that address.
            if (known != null)
                throw new InvalidOperationException("복합기 " + approval.Origin + " 의 보안 인증서가 예전에 승인한 인증서와 달라요. 연결하지 않았어요.\r\n" +
                    "복합기를 초기화했거나 인증서를 새로 만들었다면, 복합기의 인증서 지문을 확인한 뒤 " + StoreFile + " 에서 이 주소 줄을 지우고 다시 시도해 주세요.\r\n지금 인증서 지문: " + approval.Fingerprint);
            if (!Ask(approval)) throw new InvalidOperationException("복합기 인증서를 승인하지 않아 연결하지 않았어요.");
            lines.Add(approval.Origin + " " + approval.Fingerprint);
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllLines(StoreFile, lines.ToArray());
            return approval;
        }

        public static string Fingerprint(byte[] rawCert)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(rawCert)).Replace('-', ':');
        }

        public static bool SameCertificate(string fingerprint, byte[] rawCert)
        {
            return rawCert != null && Fingerprint(rawCert) == fingerprint;
        }

        // The DER SubjectPublicKeyInfo of a certificate: the 7th field of tbsCertificate (the 6th when
        // the optional [0] version is absent).
        static byte[] PublicKeyInfo(byte[] cert)
        {
            int end, at = Content(cert, Content(cert, 0, out end), out end);
            for (int skip = cert[at] == 0xA0 ? 6 : 5; skip > 0; skip--) { Content(cert, at, out end); at = end; }
            Content(cert, at, out end);
            byte[] spki = new byte[end - at];
            Array.Copy(cert, at, spki, 0, spki.Length);
            return spki;
        }

        // Start of the content of the DER element at 'at'; 'end' is where the element ends.
        static int Content(byte[] der, int at, out int end)
        {
            int length = der[at + 1], start = at + 2;
            if (length > 0x80) { int n = length & 0x7F; length = 0; while (n-- > 0) length = length << 8 | der[start++]; }
            end = start + length;
            return start;
        }
    }
}
