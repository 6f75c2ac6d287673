using System;
using System.Collections.Generic;

namespace PrinterSetup
{
    static class CanonAddressBook
    {
        internal sealed class Client
        {
            public string ModelName { get { throw new NotImplementedException("CanonAddressBook.Client.ModelName: [G]"); } }
        }
        public static Client Connect(string ip, string password, string user) { throw new NotImplementedException("CanonAddressBook.Connect: [G]"); }
        public static string Register(Client client, string name, string host, string share, string user, string pass, Action<string> log, bool flag) { throw new NotImplementedException("CanonAddressBook.Register: [G]"); }
        public static string RegisterSmb(string ip, string name, string host, string share, string user, string pass, Action<string> log, string adminPassword) { throw new NotImplementedException("CanonAddressBook.RegisterSmb: [G]"); }
        public static string RegisterFtp(string ip, string name, string host, int port, string root, string user, string pass, Action<string> log) { throw new NotImplementedException("CanonAddressBook.RegisterFtp: [G]"); }
        public static void ValidateFtp(string name, string host, int port, string root, string user, string pass) { throw new NotImplementedException("CanonAddressBook.ValidateFtp: [G]"); }
        public static void ValidateEmail(string name, string email) { throw new NotImplementedException("CanonAddressBook.ValidateEmail: [G]"); }
        public static bool IsSupported(string model) { throw new NotImplementedException("CanonAddressBook.IsSupported: [G]"); }
        public static bool IsCompatibility(string model) { throw new NotImplementedException("CanonAddressBook.IsCompatibility: [G]"); }
        public static string ModelCode(string model) { throw new NotImplementedException("CanonAddressBook.ModelCode: [G]"); }
        public static string Attribute(string tag, string name) { throw new NotImplementedException("CanonAddressBook.Attribute: [G]"); }
        public static List<string> EntryIds(string html) { throw new NotImplementedException("CanonAddressBook.EntryIds: [G]"); }
    }
}
