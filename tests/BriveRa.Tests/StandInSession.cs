/*
 * Gives each test its own StandInCamera on a free loopback port and a driver configured for it,
 * plus helpers that wait. Driver events are collected into locked lists, because the handlers add
 * to them while the waits read them. Until polls a condition every 20 ms for up to ten seconds,
 * and NextState, ReceivedCommands and ReceivedError are built on it. Dispose unregisters the
 * driver, then closes the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using AwCamera;
using BriveRa.EventArgs;
using Dorrorel_Core.Interfaces.Communications;
using Xunit;

namespace BriveRa.Tests
{
    /// <summary>
    /// The stand-in camera on a free port of 127.0.0.1, and a driver built for it as a host builds it.
    /// </summary>
    internal sealed class StandInSession : IDisposable
    {
        /// <summary>
        /// Every wait fails the test through Assert.True once this much time has passed.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly List<CameraStateEventArgs> _states = new();
        private readonly List<string> _errors = new();
        /// <summary>
        /// Index of the first state not yet taken by NextState. Earlier states, matched or skipped,
        /// are never looked at again.
        /// </summary>
        private int _nextState;

        public StandInSession()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so that the
            // camera can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            Camera = new StandInCamera(Port, "AW-TEST");
            Camera.Start();
            // Configured by IP address, so no hostname lookup happens.
            Driver = new PanasonicAwSeriesDriver(new DorrorelRemoteDeviceConfiguration.NetworkConfiguration { IpAddress = "127.0.0.1", Port = (ushort)Port });
            Driver.CameraStateChanged += (_, e) => { lock (_states) _states.Add(e); };
            Driver.ErrorReceived += (_, e) => { lock (_errors) _errors.Add(e.Message); };
        }

        public int Port { get; }
        public StandInCamera Camera { get; }
        public PanasonicAwSeriesDriver Driver { get; }

        /// <summary>
        /// Sends commands straight to the camera, behind the driver's back: # commands to aw_ptz,
        /// the others to aw_cam.
        /// </summary>
        public async Task SendToCamera(params string[] commands)
        {
            using var http = new HttpClient();
            foreach (var command in commands)
            {
                var token = command.StartsWith('#') ? "aw_ptz" : "aw_cam";
                // Escaping is needed because an unescaped # would start the URL fragment and never
                // reach the camera. GetStringAsync throws on the camera's 400 reply, so a refused
                // command fails the test.
                await http.GetStringAsync($"http://127.0.0.1:{Port}/cgi-bin/{token}?cmd={Uri.EscapeDataString(command)}&res=1");
            }
        }

        public static async Task Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Waits for the next reported state, after those already taken, that matches.
        /// </summary>
        public async Task<CameraStateEventArgs> NextState(Predicate<CameraStateEventArgs> match)
        {
            CameraStateEventArgs found = null;
            await Until(() =>
            {
                lock (_states)
                {
                    // The search starts after the last taken state. For example, with states [a,
                    // b, c], _nextState 1 and a match at c, b is skipped and _nextState becomes 3.
                    var index = _states.FindIndex(_nextState, match);
                    if (index < 0) return false;
                    found = _states[index];
                    _nextState = index + 1;
                    return true;
                }
            });
            return found;
        }

        public Task ReceivedCommands(params string[] commands)
        {
            // Each command only has to appear somewhere in the log; repeats and order are not
            // checked.
            return Until(() => commands.All(Camera.Commands.Contains));
        }

        public Task ReceivedError(string start)
        {
            // Matches on the start of a message, so a test can ignore the detail that follows.
            return Until(() => { lock (_errors) return _errors.Any(e => e.StartsWith(start)); });
        }

        public void Dispose()
        {
            Driver.Unregister();
            Camera.Dispose();
        }
    }
}
