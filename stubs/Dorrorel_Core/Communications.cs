// Stand-in for the maker's control-system framework Dorrorel_Core, which can't be had here.
// It holds only what the driver uses.
namespace Dorrorel_Core.Interfaces.Communications
{
    /// <summary>
    /// Configuration of a device that the control system reaches over a network.
    /// </summary>
    public class DorrorelRemoteDeviceConfiguration
    {
        /// <summary>
        /// Where a network device is found: an IP address or a hostname, and a port (0 means not set).
        /// </summary>
        public class NetworkConfiguration
        {
            public string IpAddress { get; set; } = "";
            public string Hostname { get; set; } = "";
            public ushort Port { get; set; }
        }
    }
}
