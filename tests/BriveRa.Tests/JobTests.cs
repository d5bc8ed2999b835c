/*
 * Runs each driver job against a fresh StandInCamera and checks two sides: the states the driver
 * reports, through NextState, and the commands the camera logged, through ReceivedCommands.
 * NextState takes states in order, so each wait in a test sees only states reported after the
 * previous match. ReceivedCommands checks only that the commands are present, not their order.
 * SendToCamera sets camera state directly before the driver registers.
 */
using System.Threading.Tasks;
using Xunit;

namespace BriveRa.Tests
{
    /// <summary>
    /// One test a job of the driver, against the stand-in camera.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public async Task RegisterReportsThePolledState()
        {
            using var session = new StandInSession();
            // Sets up a camera state to be read back: power on, preset register 04, tracking
            // enabled, angle 2, tracking status 1 (the camera stores OSL:BC in BB), and auto start
            // on.
            await session.SendToCamera("#O1", "#R04", "OSL:B6:1", "OSL:B7:2", "OSL:BC:1", "OSL:BD:1");

            session.Driver.Register();
            // Only the camera-data poll carries the title, so waiting for AW-TEST waits for the
            // first polled state.
            var state = await session.NextState(s => s.Title == "AW-TEST");

            Assert.True(state.IsPoweredOn);
            Assert.True(state.IsAutoFocusOn);
            // The camera's preset 04 is reported as 5. This is the same offset by which
            // RecallPreset(3) sends #R02.
            Assert.Equal(5, state.LastPreset);
            Assert.True(state.IsAutoTrackingOn);
            Assert.Equal(AutoTrackingAngleState.UpperBody, state.AutoTrackingAngle);
            Assert.Equal(AutoTrackingStatus.Tracking, state.AutoTrackingStatus);
            Assert.True(state.IsAutoTrackingAutoStartOn);
        }

        [Fact]
        public async Task PanTiltMovesAndStopForgetsThePreset()
        {
            using var session = new StandInSession();
            session.Driver.RecallPreset(3);
            // Waiting for preset 3 first makes the later drop to 0 an actual change caused by
            // PanStop.
            await session.NextState(s => s.LastPreset == 3);

            session.Driver.Up();
            session.Driver.Down();
            session.Driver.Left();
            session.Driver.Right();
            // At the default speed, each direction is sent as 50 plus or minus 25: up is #T75,
            // down #T25, left #P25, right #P75.
            await session.ReceivedCommands("#T75", "#T25", "#P25", "#P75");
            session.Driver.PanStop();

            // PanStop clears the reported preset to 0 and sends 50 on both axes, the stop value.
            await session.NextState(s => s.LastPreset == 0);
            await session.ReceivedCommands("#P50", "#T50");
        }

        [Fact]
        public async Task ZoomMovesAndStops()
        {
            using var session = new StandInSession();

            session.Driver.ZoomIn();
            session.Driver.ZoomOut();
            session.Driver.ZoomStop();

            // Zoom uses the same scheme: 75 in, 25 out, 50 stop.
            await session.ReceivedCommands("#Z75", "#Z25", "#Z50");
        }

        [Fact]
        public async Task PresetIsStoredRecalledAndCleared()
        {
            using var session = new StandInSession();

            session.Driver.SetPreset(3);
            await session.NextState(s => s.LastPreset == 3);
            session.Driver.ClearPreset(3);
            await session.NextState(s => s.LastPreset == 0);

            // Besides #M02 and #C02, the camera must also have received #R02. Preset 3 appears as
            // 02 in every command.
            await session.ReceivedCommands("#M02", "#R02", "#C02");
        }

        [Fact]
        public async Task AutoTrackingIsEnabledStartedStoppedAndSet()
        {
            using var session = new StandInSession();
            var driver = session.Driver;

            driver.AutoTrackingOn();
            await session.NextState(s => s.IsAutoTrackingOn);
            driver.AutoTrackingStart();
            // Tracking status follows the camera's BB value, which start and stop change: start
            // gives Tracking, stop gives Lost.
            await session.NextState(s => s.AutoTrackingStatus == AutoTrackingStatus.Tracking);
            driver.AutoTrackingStop();
            await session.NextState(s => s.AutoTrackingStatus == AutoTrackingStatus.Lost);
            driver.AutoTrackingAutoStartOn();
            await session.NextState(s => s.IsAutoTrackingAutoStartOn);
            driver.SetAutoTrackingAngle(AutoTrackingAngleState.UpperBody);
            await session.NextState(s => s.AutoTrackingAngle == AutoTrackingAngleState.UpperBody);
            driver.AutoTrackingAutoStartOff();
            await session.NextState(s => !s.IsAutoTrackingAutoStartOn);
            driver.AutoTrackingOff();
            await session.NextState(s => !s.IsAutoTrackingOn);
        }

        [Fact]
        public async Task FocusStepsInManualFocusAndReturnsToAuto()
        {
            using var session = new StandInSession();
            // #D10 turns auto focus off before Register, so the polled state permits focus steps.
            await session.SendToCamera("#D10");
            session.Driver.Register();
            await session.NextState(s => s.Title == "AW-TEST");

            session.Driver.FocusFar();
            // The camera's focus starts at 0x800 (2048). FocusFar adds 100, giving 2148 (0x864);
            // FocusNear takes it back to 2048 (0x800).
            await StandInSession.Until(() => session.Driver.CurrentFocus == 2148);
            session.Driver.FocusNear();
            await StandInSession.Until(() => session.Driver.CurrentFocus == 2048);
            session.Driver.FocusAuto();
            await session.NextState(s => s.IsAutoFocusOn);

            await session.ReceivedCommands("#AXF864", "#AXF800");
        }
    }
}
