using System.Threading.Tasks;
using Xunit;

namespace BriveRa.Tests
{
    /// <summary>
    /// Power, the polled preset and the focus mode, each once broken in the driver.
    /// </summary>
    public class SlipTests
    {
        [Fact]
        public async Task PowerOnAndOffReachTheCamera()
        {
            using var session = new StandInSession();

            session.Driver.PowerOn();
            await session.NextState(s => s.IsPoweredOn);
            session.Driver.PowerOff();
            await session.NextState(s => !s.IsPoweredOn);

            await session.ReceivedCommands("#O1", "#O0");
        }

        [Fact]
        public async Task PollKeepsTheRecalledPresetNumber()
        {
            using var session = new StandInSession();
            session.Driver.Register();
            await session.NextState(s => s.Title == "AW-TEST");

            session.Driver.RecallPreset(3);
            await session.NextState(s => s.LastPreset == 3);
            // Powering the camera on behind the driver's back makes the next poll report a change.
            await session.SendToCamera("#O1");
            var polled = await session.NextState(s => s.IsPoweredOn);

            Assert.Equal(3, polled.LastPreset);
        }

        [Fact]
        public async Task FocusManualLetsFocusFarStep()
        {
            using var session = new StandInSession();
            session.Driver.Register();
            await session.NextState(s => s.IsAutoFocusOn);
            // No later poll may bring the mode in instead.
            session.Driver.Unregister();

            session.Driver.FocusManual();
            await session.NextState(s => !s.IsAutoFocusOn);
            session.Driver.FocusFar();

            await session.ReceivedCommands("#D10", "#AXF864");
        }
    }
}
