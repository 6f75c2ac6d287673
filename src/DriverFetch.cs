using System;

namespace PrinterSetup
{
    static class DriverFetch
    {
        public static DriverEntry Prepare(string model, string arch, string server, Action<string> report, Func<bool> cancelled, out Catalog refreshed) { throw new NotImplementedException("DriverFetch.Prepare: [C]"); }
    }
}
