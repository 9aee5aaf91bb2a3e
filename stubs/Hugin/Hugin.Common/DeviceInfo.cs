// Stand-in for Hugin.Common.dll: the DeviceInfo the till's Hugin driver (src/Okc/HuginGercek.cs) fills by reflection
// to introduce itself to the register when pairing, and the IPProtocol enum. Only the members the driver sets.
using System.Net;

namespace Hugin.Common
{
    public enum IPProtocol { IPV4, IPV6 }

    public class DeviceInfo
    {
        public IPAddress IP { get; set; }
        public IPProtocol IPProtocol { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public int Port { get; set; }
        public string TerminalNo { get; set; }
        public string Version { get; set; }
        public string SerialNum { get; set; }
    }
}
