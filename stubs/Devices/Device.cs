// Stand-in infrastructure: one stand-in copier on its own address. The SNMP agent answers from
// Mib; the vendor subclass serves the web interface that the program's client code drives.
using System;
using System.Collections.Generic;
using System.Net;

namespace Devices
{
    abstract class Device
    {
        public readonly string Ip;
        /// <summary>SNMP values by OID (sysDescr 1.3.6.1.2.1.1.1.0, sysName, hrDeviceDescr, serial ...).</summary>
        public readonly Dictionary<string, string> Mib = new Dictionary<string, string>();
        readonly List<HttpServer> _servers = new List<HttpServer>();
        SnmpAgent _snmp;

        protected Device(string ip) { Ip = ip; }

        /// <summary>The web interface on port 80 (and 443 where the subclass says so). Null means no web interface.</summary>
        protected virtual HttpResponse Handle(HttpRequest request) { return null; }
        protected virtual System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get { return null; } }
        protected virtual bool Http { get { return true; } }
        /// <summary>False for stand-ins that are not copiers and answer no SNMP (the driver server).</summary>
        protected virtual bool Snmp { get { return true; } }

        public Device Start()
        {
            IPAddress address = IPAddress.Parse(Ip);
            if (Snmp) { _snmp = new SnmpAgent(address, Mib); _snmp.Start(); }
            if (Http) _servers.Add(new HttpServer(address, 80, Handle));
            if (Certificate != null) _servers.Add(new HttpServer(address, 443, Handle, Certificate));
            foreach (HttpServer s in _servers) s.Start();
            return this;
        }

        public void Stop()
        {
            if (_snmp != null) _snmp.Stop();
            foreach (HttpServer s in _servers) s.Stop();
        }
    }
}
