using System;

namespace PrinterSetup
{
    static class CanonSmbCompatibility
    {
        public static void Prepare(CanonAddressBook.Client client, string name, string host, string share, string user) { throw new NotImplementedException("CanonSmbCompatibility.Prepare: [G]"); }
    }
}
