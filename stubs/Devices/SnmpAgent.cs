// Stand-in infrastructure: the SNMP agent of a stand-in copier.
using System;
using System.Collections.Generic;
using System.Net;

namespace Devices
{
    class SnmpAgent
    {
        public SnmpAgent(IPAddress address, Dictionary<string, string> mib) { }
        // Placeholder until [B]: no SNMP answers yet.
        public void Start() { }
        public void Stop() { }
    }
}
