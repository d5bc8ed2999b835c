/*
 * Covers the three ways the driver gets its address: a hostname resolved after the constructor has
 * returned, a hostname that can't be resolved, and IpAddress set as a property after construction.
 * Each test polls with StandInSession.Until, which fails the test after ten seconds.
 */
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Xunit;

namespace BriveRa.Tests
{
    public class AddressTests
    {
        [Fact]
        public async Task HostnameResolvesInTheBackground()
        {
            var driver = new PanasonicAwSeriesDriver(new DorrorelRemoteDeviceConfiguration.NetworkConfiguration { Hostname = "localhost" });

            // The constructor doesn't wait for the lookup, so the test polls until the address
            // shows up; localhost has to come back as the IPv4 loopback address.
            await StandInSession.Until(() => driver.IpAddress == "127.0.0.1");
        }

        [Fact]
        public async Task UnresolvableHostnameReportsNameLookupFailure()
        {
            var failed = false;
            var driver = new PanasonicAwSeriesDriver(new DorrorelRemoteDeviceConfiguration.NetworkConfiguration { Hostname = "no-such-camera.invalid" });
            driver.StatusChanged += (_, args) => failed |= args.Status == StatusCodes.NameLookupFailure;

            await StandInSession.Until(() => failed);

            Assert.Equal("255.255.255.255", driver.IpAddress);
        }

        [Fact]
        public async Task AddressSetLaterKeepsIpv4OverIpv6()
        {
            using var session = new StandInSession();
            // Built with no configuration; the port is given through the property instead.
            var driver = new PanasonicAwSeriesDriver { Port = (ushort)session.Port };

            driver.IpAddress = "127.0.0.1";
            driver.IpAddress = "::1";
            driver.PowerOn();

            await session.ReceivedCommands("#O1");
            Assert.Equal("127.0.0.1", driver.IpAddress);
        }
    }
}
