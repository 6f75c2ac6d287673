// Stand-in copiers for runs and tests (not a real device): each argument "ip=kind" starts one
// device of that kind on that address, with its SNMP agent and its vendor web interface.
// The program runs until it is killed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    static class Program
    {
        /// <summary>Device kinds by the name used on the command line.</summary>
        public static readonly Dictionary<string, Func<string, Device>> Kinds = new Dictionary<string, Func<string, Device>>(StringComparer.OrdinalIgnoreCase)
        {
            { "apeos", ip => new Apeos(ip) },
            { "m6630", ip => new KyoceraM6630(ip) },
            { "c3326", ip => new CanonRemoteUi(ip, "iR-ADV C3326", false) },
            { "canon-compat", ip => new CanonRemoteUi(ip, "iR-ADV DX C3826", true) },
            { "mf756", ip => new CanonMf756(ip) },
            { "gx7000", ip => new CanonGx7000(ip) },
            { "d450", ip => new D450(ip) },
            { "n500", ip => new N500(ip) },
            { "c280", ip => new C280(ip) },
            { "nas", ip => new DriverServer(ip) },
        };

        static int Main(string[] args)
        {
            var started = new List<Device>();
            foreach (string arg in args)
            {
                string[] p = arg.Split('=');
                Func<string, Device> make;
                // An unknown kind is skipped with a warning, so the rest of the office still starts.
                if (p.Length != 2 || !Kinds.TryGetValue(p[1], out make)) { Console.Error.WriteLine("skipped, unknown device: " + arg); continue; }
                started.Add(make(p[0]).Start());
                Console.WriteLine(p[1] + " on " + p[0]);
            }
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
