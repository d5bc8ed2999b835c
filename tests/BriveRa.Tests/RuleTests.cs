/*
 * Checks the rules the driver applies before sending anything: speed clamping, refused presets and
 * focus steps, tracking start without tracking enabled, focus limits, and errors when the camera
 * doesn't answer. The camera's command log shows what was actually sent.
 */
using System.Linq;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Global;
using Xunit;

namespace BriveRa.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public async Task SpeedsClampToOneThroughFortyNine()
        {
            using var session = new StandInSession();

            // 60 clamps to 49, so Up sends 50+49 = #T99; zoom speed 0 clamps to 1, so ZoomIn sends
            // 50+1 = #Z51.
            session.Driver.PanTiltSpeed = 60;
            session.Driver.ZoomSpeed = 0;
            session.Driver.Up();
            session.Driver.ZoomIn();

            await session.ReceivedCommands("#T99", "#Z51");
        }

        [Fact]
        public async Task RefusedCommandsSendNothing()
        {
            using var session = new StandInSession();
            // Auto focus is set first so that FocusFar is refused; its #D11 is the one command
            // expected before #T75.
            session.Driver.FocusAuto();
            await session.NextState(s => s.IsAutoFocusOn);

            // Presets 0 and 11 are refused, as is a focus step in auto focus. Up is sent after the
            // error, and its #T75 marks the point by which any earlier commands would have
            // arrived.
            session.Driver.SetPreset(0);
            session.Driver.RecallPreset(11);
            session.Driver.ClearPreset(0);
            session.Driver.FocusFar();
            session.Driver.AutoTrackingStart();
            await session.ReceivedError("Auto-Tracking is not enabled");
            session.Driver.Up();
            await session.ReceivedCommands("#T75");

            Assert.Equal(new[] { "#D11", "#T75" }, session.Camera.Commands.ToArray());
        }

        [Fact]
        public async Task FocusStepsClampToTheCameraRange()
        {
            using var session = new StandInSession();
            // 0xFD2 is 4050; one step far would be 4150, which clamps to 4095 (#AXFFFF).
            await session.SendToCamera("#D10", "#AXFFD2");
            session.Driver.Register();
            await session.NextState(s => s.Title == "AW-TEST");

            session.Driver.FocusFar();
            await session.ReceivedCommands("#AXFFFF");
            await session.SendToCamera("#AXF578");
            // Re-registering has the driver read the camera's new focus: 0x578 is 1400, and one
            // step near would be 1300, which clamps to 1365 (#AXF555).
            session.Driver.Unregister();
            session.Driver.Register();
            await StandInSession.Until(() => session.Driver.CurrentFocus == 0x578);
            session.Driver.FocusNear();

            await session.ReceivedCommands("#AXF555");
        }

        [Fact]
        public async Task CameraThatDoesNotAnswerReportsErrors()
        {
            using var session = new StandInSession();
            // With the listener closed, every request fails. Register must then report a request
            // error, a parse error and CommunicationError status.
            session.Camera.Dispose();

            session.Driver.Register();

            await session.ReceivedError("Err - ");
            await session.ReceivedError("Unable to parse camera info response");
            Assert.Equal(StatusCodes.CommunicationError, session.Driver.Status);
        }
    }
}
