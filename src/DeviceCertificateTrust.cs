using System;

namespace PrinterSetup
{
    static class DeviceCertificateTrust
    {
        internal sealed class Approval
        {
            public string Origin, Fingerprint, Spki;
        }
        public static Approval Prepare(string address)
        {
            // Plain http has no certificate to approve.
            if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
            throw new NotImplementedException("DeviceCertificateTrust.Prepare: [H]");
        }
        public static string Fingerprint(byte[] rawCert) { throw new NotImplementedException("DeviceCertificateTrust.Fingerprint: [H]"); }
        public static bool SameCertificate(string fingerprint, byte[] rawCert) { throw new NotImplementedException("DeviceCertificateTrust.SameCertificate: [H]"); }
    }
}
