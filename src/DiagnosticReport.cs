using System;

namespace PrinterSetup
{
    static class DiagnosticReport
    {
        public static bool CanUpload { get { throw new NotImplementedException("DiagnosticReport.CanUpload: [M]"); } }
        public static string Collect(string copier, string feature, string error, string logPath, Action<string> log) { throw new NotImplementedException("DiagnosticReport.Collect: [M]"); }
        public static string Upload(string path) { throw new NotImplementedException("DiagnosticReport.Upload: [M]"); }
    }
}
