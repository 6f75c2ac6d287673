using System;
using System.Configuration;

namespace PrinterSetup
{
    /// <summary>Values from App.config appSettings; the office script rewrites them to point at the stand-ins.</summary>
    static class Settings
    {
        static string Get(string key, string fallback)
        {
            string v = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        }

        public static string Phone { get { return Get("Phone", ""); } }
        public static string SnmpCommunity { get { return Get("SnmpCommunity", "public"); } }
        public static string DiagnosticsUploadUrl { get { return Get("DiagnosticsUploadUrl", ""); } }

        // Several driver servers may be listed, separated by spaces or commas; the first that answers wins.
        public static string[] ServerUrls
        {
            get { return Get("ServerUrls", "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries); }
        }
    }
}
