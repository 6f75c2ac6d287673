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
            { "nas", ip => new DriverServer(ip) },
        };

        static int Main(string[] args)
        {
            var started = new List<Device>();
            foreach (string arg in args)
            {
                string[] p = arg.Split('=');
                Func<string, Device> make;
                if (p.Length != 2 || !Kinds.TryGetValue(p[1], out make)) { Console.Error.WriteLine("unknown device: " + arg); return 2; }
                started.Add(make(p[0]).Start());
                Console.WriteLine(p[1] + " on " + p[0]);
            }
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
