using System;
using System.Collections.Generic;

namespace PrinterSetup
{
    /// <summary>Sindoh / Konica address books and the record of this PC's registrations.</summary>
    static class CopierAbbr
    {
        static Exception Todo(string member) { return new NotImplementedException("CopierAbbr." + member + ": [F]"); }
        public static void Remember(string copier, string host, string share, string name, string method) { throw Todo("Remember"); }
        public static void TryRememberFtp(string copier, string host, string root, string name, string kind) { throw Todo("TryRememberFtp"); }
        public static List<string> RegisteredCopiers(string share) { throw Todo("RegisteredCopiers"); }
        public static string RegisteredName(string copier, string share) { throw Todo("RegisteredName"); }
        public static string RegisteredHost(string copier, string share) { throw Todo("RegisteredHost"); }
        public static bool AlreadyRegistered(string copier, string host, string share) { throw Todo("AlreadyRegistered"); }
        public static bool NeedsActualScan(string copier, string share) { throw Todo("NeedsActualScan"); }
        public static string DefaultName() { throw Todo("DefaultName"); }
        public static bool IsSindohDModel(string model) { throw Todo("IsSindohDModel"); }
        public static string PcIpFor(string copier) { throw Todo("PcIpFor"); }
        public static string RegisterSmb(string copier, string name, string host, string share, string user, string pass, Action<string> log, bool favorite) { throw Todo("RegisterSmb"); }
        public static void ValidateN500Ftp(string name, string host, int port, string root, string user, string pass) { throw Todo("ValidateN500Ftp"); }
        public static string RegisterN500Ftp(string copier, string name, string host, int port, string root, string user, string pass, bool favorite, Action<string> log) { throw Todo("RegisterN500Ftp"); }
        public static string RegisterDSeriesFtp(string copier, string name, string host, int port, string root, string user, string pass, bool favorite, Action<string> log) { throw Todo("RegisterDSeriesFtp"); }
        public static void ValidateN500Email(string name, string email) { throw Todo("ValidateN500Email"); }
        public static void ValidateDSeriesBox(string name, string pass) { throw Todo("ValidateDSeriesBox"); }
        public static string CreateDSeriesBox(string ip, string name, string pass, Action<string> log, out string model) { throw Todo("CreateDSeriesBox"); }
        public static string SmbCheck(string copier, string pcIp, string user, string pass, Action<string> log, out string storedHost) { throw Todo("SmbCheck"); }
        public static string CheckStoredSmb(string copier, string host, string share, string user, Action<string> log) { throw Todo("CheckStoredSmb"); }
    }
}
