/*
 * Drives a pan-tilt-zoom camera over HTTP GET requests and keeps a local copy of its state for
 * callers. Control methods such as movement, zoom, presets, power, focus and auto tracking return
 * at once and send their commands from Task.Run. SendCommand lets one request run at a time, and
 * Status moves between Busy, Online and CommunicationError as each request completes. After
 * Register, a five-second timer fetches the camera data page, and ParseCameraInfo copies the
 * values it finds into properties through UpdateProperty. UpdateCameraState then raises
 * CameraStateChanged once per batch, but only if some value actually changed.
 */
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Dorrorel_Core.Interfaces.Sources;
using BriveRa.EventArgs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace BriveRa
{
    /// <summary>
    /// Driver for Panasonic AW-Series cameras.
    /// </summary>
    /// <remarks>
    /// This driver implements communication with Panasonic AW-Series PTZ cameras
    /// via their HTTP APIs. It provides functionality for pan, tilt, zoom controls,
    /// preset management, auto-tracking, and various camera settings.
    /// <para>
    /// Note: This driver is specifically designed for IPv4 connections.
    /// </para>
    /// </remarks>
    public class PanasonicAwSeriesDriver :
        IDorrorelCamera,
        IDorrorelLogger,
        IDorrorelRegistration,
        IDorrorelPanControl,
        IDorrorelZoomControl,
        IDorrorelPreset,
        IDorrorelAutoTracking,
        IDorrorelCameraFocus
    {
        #region Configuration

        /// <summary>
        /// Pan-tilt speed from 1 to 49; the PanTiltSpeed setter clamps values into that range, and
        /// 25 is the starting speed.
        /// </summary>
        private ushort _panTiltSpeed = 25;
        private ushort _zoomSpeed = 25;
        /// <summary>
        /// Serilog logger tagged with this class as its context; it is replaced whenever
        /// ClassLogger is set.
        /// </summary>
        private Serilog.ILogger _classLogger = Serilog.Log.Logger.ForContext<PanasonicAwSeriesDriver>();

        /// <summary>
        /// Gets or sets the TCP port used to communicate with the camera.
        /// </summary>
        public ushort Port { get; set; } = 80;
        /// <summary>
        /// Target address, which starts as IPAddress.None; while it stays None, SendCommand sends
        /// nothing and returns "Err".
        /// </summary>
        private IPAddress _ipAddress = IPAddress.None;
        /// <summary>
        /// Timer that repeats, but it starts disabled; StartPolling sets its interval and starts
        /// it.
        /// </summary>
        private readonly Timer _pollingTimer = new()
        {
            AutoReset = true,
            Enabled = false,
        };

        /// <summary>
        /// Gets the hostname of the camera if resolved via mDNS.
        /// </summary>
        public string Hostname { get; private set; } = "";

        /// <summary>
        /// A semaphore with one slot, so only one HTTP command (and its trailing delay) can be in
        /// flight at any moment.
        /// </summary>
        private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Amount that FocusFar and FocusNear add to or subtract from the stored focus before
        /// clamping.
        /// </summary>
        private const int FOCUS_STEP = 100;
        #endregion Configuration

        #region Private Members

        /// <summary>
        /// One HttpClient is created per driver instance and reused for every command.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Interval between camera-data polls after Register.
        /// </summary>
        private const int POLLING_INTERVAL_MS = 5000;
        private const string CAM_TOKEN = "aw_cam";
        private const string PTZ_TOKEN = "aw_ptz";

        // Initialize false
        private bool _isPoweredOn;

        // Last called Preset
        private ushort _lastPreset;

        // Does Camera Support Auto Tracking
        private bool _supportsAutoTracking = true;

        // Auto Tracking
        private bool _isAutoTrackingOn;
        private AutoTrackingStatus _autoTrackingStatus;
        private bool _isAutoTrackingAutoStartOn;
        private AutoTrackingAngleState _autoTrackingAngleState;

        /// <summary>
        /// Current Focus saved in local variables as there is not "read" point
        /// to request it when it is requested by external systems
        /// </summary>
        private int _currentFocus;
        private bool _isAutoFocusOn;

        // Save a Model Name
        private string _title = "AWCamera";

        /// <summary>
        /// Set by UpdateProperty when any tracked value changes, and cleared by UpdateCameraState
        /// when it raises the state event.
        /// </summary>
        private bool _pendingChanges;

        /// <summary>
        /// Backing field for Status; writes go through the Status setter, which raises
        /// StatusChanged only when the value differs.
        /// </summary>
        private StatusCodes _status;
        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Constructs the Panasonic AW-Series driver.
        /// </summary>
        public PanasonicAwSeriesDriver()
        {
            // The Status setter raises StatusChanged here, but no handler can be attached yet
            // because the object is still being built.
            _httpClient = new HttpClient();
            Status = StatusCodes.Online;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Used as the {Device} value in every log line, so log entries show the address
            // followed by the model title.
            return IpAddress + " - " + Title;
        }

        /// <summary>
        /// True only for IPv4 addresses; the IpAddress setter uses this to ignore IPv6 values.
        /// </summary>
        private static bool IsIpv4(IPAddress ipaddress)
        {
            return ipaddress.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Constructs the Panasonic AW-Series driver.
        /// </summary>
        /// <param name="config">Network configuration, using IP Address and Port.</param>
        public PanasonicAwSeriesDriver(DorrorelRemoteDeviceConfiguration.NetworkConfiguration config)
            : this()
        {
            // A port of 0 in the configuration keeps the default of 80.
            Port = config.Port == 0 ? Port : config.Port;

            // When TryParse fails, ip is null, and the code below decides whether the hostname can
            // be used instead.
            if (!IPAddress.TryParse(config.IpAddress, out var ip))
            {
                ClassLogger.Warning("[{Device}]: {IPAddress} in configuration is not a Valid IP Address", this, config.IpAddress);
            }

            // With neither a usable address nor a hostname, the constructor stops here, and
            // _ipAddress stays None, so later commands are never sent.
            if ((ip == null) && string.IsNullOrEmpty(config.Hostname))
            {
                ClassLogger.Error("[{Device}]: No IP Address or Hostname provided in configuration", this);
                ErrorReceived?.Invoke(this, new ErrorMessageEventArgs{ Message = "No IP Address or Hostname provided in configuration"});
                return; // no more processing
            }

            // Hostname resolution runs in the background; the constructor returns before it
            // finishes, and commands issued meanwhile return "Err" because the address is still
            // None.
            if (ip == null)
            {
                Task.Run(async () =>
                {
                    await ResolveHostname(config.Hostname);
                });
            }
            else
            {
                IpAddress = config.IpAddress;
            }

            // Logs the hostname when one was configured, or the address otherwise.
            ClassLogger.Debug("[{Device}]: Constructing Panasonic AW-Series Driver to connect to {IpAddress}: {Port} ", this, config.Hostname == "" ? IpAddress : config.Hostname, Port);
        }
        /// <summary>
        /// Each call adds the Elapsed handler again, so StartPolling and StopPolling are meant to
        /// be called in pairs through Register and Unregister.
        /// </summary>
        private void StartPolling()
        {
            _pollingTimer.Interval = POLLING_INTERVAL_MS;
            _pollingTimer.Elapsed += PollingTimerElapsed;
            _pollingTimer.Start();
        }
        /// <summary>
        /// Stops the timer and removes the handler, so no polls fire after Unregister returns,
        /// except one that was already running.
        /// </summary>
        private void StopPolling()
        {
            _pollingTimer.Stop();
            _pollingTimer.Elapsed -= PollingTimerElapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread on every timer tick; GetCameraInfo itself also queues its
        /// work, so the tick returns at once.
        /// </summary>
        private void PollingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            GetCameraInfo();
        }
        #endregion Constructors

        #region IDorrorelRegistration methods
        /// <summary>
        /// Registers the driver for use with other control systems
        /// </summary>
        public void Register()
        {
            // Starts the timer first and then fetches the camera data at once, so the state is
            // filled in without waiting five seconds for the first tick.
            StartPolling();
            GetCameraInfo();
        }

        /// <summary>
        /// Un-Registers the driver to save resources and minimize heat load.
        /// </summary>
        public void Unregister()
        {
            // Only stops polling; commands can still be sent afterwards.
            StopPolling();
        }
        #endregion

        #region Hostname Methods

        /// <summary>
        /// Resolves a device hostname via various methods.
        /// </summary>
        /// <param name="hostName">A hostname.</param>
        public async Task ResolveHostname(string hostName)
        {
            await ResolveHostnamePrivate(hostName);
        }

        /// <summary>
        /// Passes on the resolver's progress as driver Status codes while the lookup runs, and then
        /// restores the Status that was in effect before.
        /// </summary>
        private async Task ResolveHostnamePrivate(string hostName)
        {
            ClassLogger.Debug("[{Device}]: Resolving Hostname [{Hostname}]", this, hostName);

            Hostname = hostName;
            // Captured so the temporary status values set during resolution do not stay in place
            // afterwards.
            var previousStatus = Status;

            var resolver = new Dorrorel_ResolveHostnameDriver.ResolveHostnameDriver();
            resolver.StatusChanged += ResolverOnStatusChanged;

            var ip = await resolver.ResolveHostname(hostName);
            // If the lookup fails, the result is None, which disables SendCommand until a valid
            // address is set.
            _ipAddress = ip ?? IPAddress.None;

            ClassLogger.Information("[{Device}]: [{Hostname}] resolved to [{IpAddress}]", this, hostName, _ipAddress);

            resolver.StatusChanged -= ResolverOnStatusChanged;
            // Unsubscribing before restoring the status stops a late resolver event from
            // overwriting the restored value.
            Status = previousStatus;

        }
        /// <summary>
        /// Maps three resolver states to driver status codes; any other resolver state leaves
        /// Status unchanged.
        /// </summary>
        private void ResolverOnStatusChanged(object sender, Dorrorel_ResolveHostnameDriver.StatusEventArgs args)
        {
            switch (args.Status)
            {
                case Dorrorel_ResolveHostnameDriver.StatusCodes.BadHost:
                    Status = StatusCodes.NameLookupFailure;
                    break;
                case Dorrorel_ResolveHostnameDriver.StatusCodes.ResolvingHost:
                    Status = StatusCodes.ResolvingHost;
                    break;
                case Dorrorel_ResolveHostnameDriver.StatusCodes.Offline:
                    Status = StatusCodes.LocationNotFound;
                    break;
            }
        }

        #endregion Hostname Methods

        #region Http Methods
        private string CameraControlAddress => $"http://{IpAddress}:{Port}";

        private string GetHttpAddress(string token, string command)
        {
            // It is necessary to always have Response because of the issues with Camera response when there is a command and not response.
            return $"{CameraControlAddress}/cgi-bin/{token}?cmd={command}&res=1";
        }

        private string GetFullCameraCommand(string command)
        {
            return GetHttpAddress(CAM_TOKEN, command);
        }

        private string GetFullPtzCommand(string command)
        {
            return GetHttpAddress(PTZ_TOKEN, command);
        }

        /// <summary>
        /// The data page polled to read power, title, focus, preset and auto-tracking values
        /// together in one request.
        /// </summary>
        private string GetCameraInfoCommand()
        {
            return $"{CameraControlAddress}/live/camdata.html";
        }

        /// <summary>
        /// Method that sends commands to the camera
        /// </summary>
        /// <param name="fullCommand">Should be method with the variables <see cref="GetFullCameraCommand" />.</param>
        private async Task<string> SendCommand(string fullCommand)
        {
            // Waits for the single slot, so calls made from different Task.Run bodies are sent one
            // after another in whatever order they reach the semaphore.
            await _commandSemaphore.WaitAsync();
            var responseMessage = "Err";

            // This early return releases the semaphore by hand because it sits outside the
            // try/finally below.
            if (Equals(_ipAddress, IPAddress.None))
            {
                ClassLogger.Warning("[{Device}]: IP Address Not Set, Message not sent", this);
                _commandSemaphore.Release();
                return responseMessage;
            }

            // Busy is visible to StatusChanged subscribers for the whole request, including the
            // 200 ms pause.
            Status = StatusCodes.Busy;

            ClassLogger.Debug("[{Device}]: Sending Command: {Command}", this, fullCommand);

            try
            {
                // The request is a plain GET of the full URL; a non-success HTTP status throws and
                // is handled by the catch block below.
                var response = await _httpClient.GetAsync(fullCommand);
                response.EnsureSuccessStatusCode();
                responseMessage = await response.Content.ReadAsStringAsync();

                ClassLogger.Verbose("[{Device}]: Command Sent Successfully: Status [{Status}, Message: [{Message}]", this, response.StatusCode, responseMessage);

                // The pause runs while the semaphore is still held, so consecutive commands are
                // spaced at least 200 ms apart.
                await Task.Delay(200);
                Status = StatusCodes.Online;

            }
            catch (Exception e)
            {
                // Any failure (network error, HTTP error status or unreadable body) becomes a
                // return value beginning with "Err - ", so callers that compare the reply to an
                // exact echo treat it as a failure.
                ClassLogger.Error("[{Device}]: Error while sending command: {Error}", this, e.Message);

                Status = StatusCodes.CommunicationError;

                responseMessage = "Err - " + e.Message;
                ErrorReceived?.Invoke(this, new ErrorMessageEventArgs { Message = responseMessage });
            }
            finally
            {
                // Releasing in finally frees the slot after both success and failure.
                _commandSemaphore.Release();
            }

            return responseMessage;
        }

        #endregion Http Methods

        #region IDorrorelCamera Inputs

        /// <summary>
        /// Gets or sets a flag that represents power state. Value of true is on.
        /// </summary>
        public bool IsPoweredOn
        {
            get => _isPoweredOn;
            // Setters go through UpdateProperty, so a change is only recorded and reported when
            // the value differs.
            internal set => UpdateProperty(ref _isPoweredOn, value);
        }

        /// <summary>
        /// Is an <see cref="ushort">unsigned integer atom</see> representing the last recalled preset. A
        /// value of zero means an unknown preset is current or movement happened since the last preset
        /// was recalled.
        /// </summary>
        public ushort LastPreset
        {
            get => _lastPreset;
            // Zero means no known preset; movement, power and auto-tracking commands reset it to
            // 0.
            internal set => UpdateProperty(ref _lastPreset, value);
        }

        /// <summary>
        /// Gets or sets the title (model name) reported by the camera.
        /// </summary>
        public string Title
        {
            get => _title;
            internal set => UpdateProperty(ref _title, value);
        }

        #region Auto Tracking Feature

        public bool SupportsAutoTracking
        {
            get => true;
            internal set => UpdateProperty(ref _supportsAutoTracking, value);
        }


        /// <summary>
        /// Gets or sets a flag that represents Auto-Tracking state. Value of true is on.
        /// </summary>
        public bool IsAutoTrackingOn
        {
            get => _isAutoTrackingOn;
            // The setter is private: the value changes only after the camera echoes the command or
            // the data page reports it.
            private set => UpdateProperty(ref _isAutoTrackingOn, value);
        }

        /// <summary>
        /// Gets or sets the Auto Tracking Status
        /// </summary>
        public AutoTrackingStatus AutoTrackingStatus
        {
            get => _autoTrackingStatus;
            private set => UpdateProperty(ref _autoTrackingStatus, value);
        }

        /// <summary>
        /// Gets or sets a flag that represents the Auto Tracking Auto-Start settings. Value of true is on.
        /// </summary>
        public bool IsAutoTrackingAutoStartOn
        {
            get => _isAutoTrackingAutoStartOn;
            private set => UpdateProperty(ref _isAutoTrackingAutoStartOn, value);
        }

        /// <summary>
        /// Gets or sets the Angle State for auto tracking.
        /// </summary>
        /// <remarks>
        /// When the auto tracking mode is executed, this property sets the coverage range
        /// around the measured face. Using this property allows you to adjust the tracking
        /// coverage appropriately.
        /// </remarks>
        public AutoTrackingAngleState AutoTrackingAngleState
        {
            get => _autoTrackingAngleState;
            private set => UpdateProperty(ref _autoTrackingAngleState, value);
        }
        #endregion

        ///<inheritdoc cref="IDorrorelRegistration"/>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <inheritdoc cref="IDorrorelRegistration"/>
        public StatusCodes Status
        {
            get => _status;
            private set
            {
                // Assigning the current value again raises no event.
                if (_status == value) return;

                _status = value;
                ClassLogger.Verbose("[{Device}]: Changing Status Code to {Status}", this, value);

                StatusChanged?.Invoke(this, new StatusChangedEventArgs { Status = _status });
            }
        }

        #region Auto Tracking Methods
        /// <summary>
        /// Reports success only when the reply matches the sent command exactly; any other reply,
        /// including "Err", leaves state untouched and raises no state event.
        /// </summary>
        public void AutoTrackingOn()
        {
            ClassLogger.Debug("[{Device}]: Enabling Auto-Tracking", this);

            Task.Run(async () =>
            {
                // Auto-tracking commands go to the camera endpoint, while movement, zoom, focus,
                // power and presets go to the PTZ endpoint.
                var res = await SendCommand(GetFullCameraCommand("OSL:B6:1"));

                // On success the preset is cleared as well, because the camera may move on its own
                // while tracking.
                if (res == "OSL:B6:1")
                {
                    IsAutoTrackingOn = true;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void AutoTrackingOff()
        {
            ClassLogger.Debug("[{Device}]: Disabling Auto-Tracking", this);

            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullCameraCommand("OSL:B6:0"));
                if (res == "OSL:B6:0")
                {
                    IsAutoTrackingOn = false;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void AutoTrackingStart()
        {
            ClassLogger.Debug("[{Device}]: Starting Auto-Tracking Mode", this);

            // Checks only the locally stored flag, which comes from the last poll or a successful
            // AutoTrackingOn; no request is sent when the flag is false.
            if (!IsAutoTrackingOn)
            {
                ClassLogger.Warning("[{Device}]: Auto-Tracking is not enabled. Please enable it before starting auto-tracking mode", this);
                ErrorReceived?.Invoke(this, new ErrorMessageEventArgs { Message = "Auto-Tracking is not enabled. Please enable it before starting auto-tracking mode" });
                return;
            }

            Task.Run(async () =>
            {
                // The command is sent only when the stored flag is set, and the status query below
                // runs only if the camera echoes this command.
                var res = await SendCommand(GetFullCameraCommand("OSL:BC:1"));

                if (res == "OSL:BC:1")
                {
                    // Queries the tracking status right after starting, so AutoTrackingStatus
                    // reflects the camera's report and is not assumed.
                    var status = await SendCommand(GetFullCameraCommand("QSL:BB"));

                    // Only the last character of the reply is parsed, for example "2" from a reply
                    // ending in ":2"; a non-digit such as the final "r" of "Err" fails the parse
                    // and leaves the status unchanged.
                    ParseAutoTrackingStatusString(status[^1].ToString());
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void AutoTrackingStop()
        {
            ClassLogger.Debug("[{Device}]: Stopping Auto-Tracking Mode", this);

            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullCameraCommand("OSL:BC:0"));

                if (res == "OSL:BC:0")
                {
                    // Stopping sets the status to Lost locally and does not query the camera.
                    AutoTrackingStatus = AutoTrackingStatus.Lost;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void AutoTrackingAutoStartOn()
        {
            ClassLogger.Debug("[{Device}]: Enabling Auto-Tracking Auto-Start Behavior", this);

            Task.Run(async () =>
            {
                // Same echo check as the other toggles; the auto-start flag changes only when the
                // reply equals the command.
                var res = await SendCommand(GetFullCameraCommand("OSL:BD:1"));

                if (res == "OSL:BD:1")
                {
                    IsAutoTrackingAutoStartOn = true;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void AutoTrackingAutoStartOff()
        {
            ClassLogger.Debug("[{Device}]: Disabling Auto-Tracking Auto-Start Behavior", this);

            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullCameraCommand("OSL:BD:0"));
                if (res == "OSL:BD:0")
                {
                    IsAutoTrackingAutoStartOn = false;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        /// <summary>
        /// Maps the enum to the digit sent after OSL:B7; an unmapped value throws synchronously on
        /// the caller's thread before anything is sent.
        /// </summary>
        public void SetAutoTrackingAngle(AutoTrackingAngleState angleState)
        {
            ClassLogger.Debug("[{Device}]: Setting Auto-Tracking Angle Mode to {AngleState}", this, angleState);

            var stateValue = angleState switch
            {
                AutoTrackingAngleState.Off => "0",
                AutoTrackingAngleState.FullBody => "1",
                AutoTrackingAngleState.UpperBody => "2",
                _ => throw new ArgumentOutOfRangeException(nameof(angleState), $"Not expected auto tracking angle state value: {angleState}")
            };

            // The command string is kept so the reply can be compared with it exactly, for example
            // "OSL:B7:2" for UpperBody.
            var msg = $"OSL:B7:{stateValue}";
            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullCameraCommand(msg));

                // The angle is stored only on an exact echo; unlike the other tracking commands,
                // this one leaves LastPreset unchanged.
                if (res == msg)
                {
                    AutoTrackingAngleState = angleState;
                    UpdateCameraState();
                }
            });
        }
        #endregion

        #endregion IDorrorelCamera Inputs

        #region Camera Info

        /// <summary>
        /// Fire-and-forget: the fetch and the parsing happen on a thread-pool thread, and a failed
        /// request passes an "Err" string to the parser, which then reports no match.
        /// </summary>
        private void GetCameraInfo()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Getting Camera Info", this);
                ParseCameraInfo(await SendCommand(GetCameraInfoCommand()));
            });
        }

        /// <summary>
        /// Extracts all values with one regex, so a single missing field causes the whole response
        /// to be rejected and nothing is updated.
        /// </summary>
        private void ParseCameraInfo(string message)
        {
            // IgnorePatternWhitespace lets the pattern span several lines, because the line breaks
            // in it are ignored; Multiline has no effect since the pattern uses no anchors.
            var regexOptions = RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;
            // This regex will parse the return data
            Match match = Regex.Match(message,
                @"(?:p(?'Power'\d))
(?:\s|\S)*?
(?:TITLE\:(?'Title'\S*))
(?:\s|\S)*?
(?:d1(?'AutoFocus'\d))
(?:\s|\S)*?
(?:axf(?'Focus'\S*))
(?:\s|\S)*?
(?:s(?'Preset'\d{1,2}))
(?:\s|\S)*?
(?:OSL\:B6\:(?'AutoTrackingState'\d))
(?:\s|\S)*?
(?:OSL\:B7\:(?'AutoTrackingAngleState'\d))
(?:\s|\S)*?
(?:OSL:BB:(?'AutoTrackingStatus'\d))
(?:\s|\S)*?
(?:OSL\:BD\:(?'AutoTrackingAutoStart'\d))
(?:\s|\S)*?", regexOptions);

            // All nine named groups must appear in the order the pattern lists them; if one is
            // missing or out of order, only an error is raised.
            if (!match.Success)
            {
                ClassLogger.Warning("[{Device}]: Unable to parse camera info response [{Response}]", this, message);
                ErrorReceived?.Invoke(this, new ErrorMessageEventArgs { Message = "Unable to parse camera info response [" + message + "]" });
                return;
            }
            // Each parser changes only its own property through UpdateProperty, so these calls
            // collect changes that the single UpdateCameraState call at the end reports as one
            // event.
            ParsePowerResponse(match);
            ParseTitleResponse(match);
            ParseAutoFocusResponse(match);
            ParseFocusValueResponse(match);
            ParsePresetResponse(match);

            ParseAutoTrackingStateResponse(match);
            ParseAutoTrackingAngleStateResponse(match);
            ParseAutoTrackingStatusResponse(match);
            ParseAutoTrackingAutoStartResponse(match);

            // One state event for the whole poll, and only if at least one parsed value differed
            // from what was stored.
            UpdateCameraState();
        }

        /// <summary>
        /// Only "0" and "1" change the power flag; the regex already limits the group to one digit,
        /// so other digits are ignored.
        /// </summary>
        private void ParsePowerResponse(Match match)
        {
            try
            {
                var powerState = match.Groups["Power"].Value;
                ClassLogger.Verbose("[{Device}]: Parsing Power State: [{PowerState}]", this, powerState);

                // The value is the first digit after the first "p" followed by a digit in the
                // response.
                switch (powerState)
                {
                    case "0":
                        IsPoweredOn = false;
                        break;
                    case "1":
                        IsPoweredOn = true;
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Takes the non-whitespace run after "TITLE:", which may be empty, since the pattern uses
        /// \S*.
        /// </summary>
        private void ParseTitleResponse(Match match)
        {
            try
            {
                var titleResponse = match.Groups["Title"].Value;
                ClassLogger.Verbose("[{Device}]: Parsing Title: [{Title}] ", this, titleResponse);

                // An empty capture replaces the default "AWCamera" title with an empty string.
                Title = titleResponse;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Reads the digit after "d1"; the same d10/d11 replies are what FocusManual and FocusAuto
        /// expect.
        /// </summary>
        private void ParseAutoFocusResponse(Match match)
        {
            try
            {
                var autoFocusState = match.Groups["AutoFocus"].Value;
                ClassLogger.Verbose("[{Device}]: Parsing Auto Focus State: [{AutoFocusState}]", this, autoFocusState);

                switch (autoFocusState)
                {
                    case "0":
                        IsAutoFocusOn = false;
                        break;
                    case "1":
                        IsAutoFocusOn = true;
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The focus group is the non-whitespace text after "axf", parsed as hexadecimal.
        /// </summary>
        private void ParseFocusValueResponse(Match match)
        {
            ParseFocusValue(match.Groups["Focus"].Value);
        }

        /// <summary>
        /// Shared by the poll and by the focus commands; values that are not hex, or fall outside
        /// 1365 to 4095, leave CurrentFocus unchanged.
        /// </summary>
        private void ParseFocusValue(string hexValue)
        {
            try
            {
                ClassLogger.Verbose("[{Device}]: Parsing Focus Value: [{FocusValue}]", this, hexValue);

                // Convert hex string to decimal
                if (ushort.TryParse(hexValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort decimalValue))
                {
                    // Check if within valid range (1365 to 4095)
                    if (decimalValue is >= 1365 and <= 4095)
                    {
                        // Written straight to the field, so a new focus value does not set the
                        // pending-changes flag by itself.
                        CurrentFocus = decimalValue;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The camera reports presets counting from zero and the driver exposes them counting from
        /// one: "s00" becomes LastPreset 1, and "s09" becomes 10.
        /// </summary>
        private void ParsePresetResponse(Match match)
        {
            try
            {
                var resPreset = match.Groups["Preset"].Value;
                ClassLogger.Verbose("[{Device}]: Parsing Preset: [{Preset}] ", this, resPreset);

                // The regex allows up to two digits. The 99 bound repeats that limit, and values
                // are converted to the caller's numbering, as RecallPreset does.
                if (ushort.TryParse(resPreset, out var preset) && preset <= 99)
                {
                    // A reported value of 99 becomes 100, which is above the 1 to 10 range the
                    // preset commands accept.
                    LastPreset = (ushort)(preset + 1);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Only "0" or "1" changes the flag; the camera's OSL:B6 value matches the digit
        /// AutoTrackingOn and AutoTrackingOff send.
        /// </summary>
        private void ParseAutoTrackingStateResponse(Match match)
        {
            try
            {
                var resAutoTracking = match.Groups["AutoTrackingState"].Value;

                ClassLogger.Verbose("[{Device}]: Parsing Auto Tracking State: [{AutoTrackingAutoStart}]", this, resAutoTracking);
                switch (resAutoTracking)
                {
                    case "0":
                        IsAutoTrackingOn = false;
                        break;
                    case "1":
                        IsAutoTrackingOn = true;
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }

        private void ParseAutoTrackingStatusResponse(Match match)
        {
            try
            {
                ParseAutoTrackingStatusString(match.Groups["AutoTrackingStatus"].Value);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Casts 0, 1 or 2 directly to AutoTrackingStatus, so the enum's numeric values must line
        /// up with the camera's digits; other values are ignored.
        /// </summary>
        private void ParseAutoTrackingStatusString(string autoTrackingStatus)
        {
            try
            {
                ClassLogger.Verbose("[{Device}]: Parsing Auto Tracking Status: [{AutoTrackingAngleState}]", this, autoTrackingStatus);

                // The range check keeps unmapped numbers from becoming enum values that are not
                // defined.
                if (int.TryParse(autoTrackingStatus, out var status) && status is >= 0 and <= 2)
                {
                    AutoTrackingStatus = (AutoTrackingStatus)status;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Reads the same 0 to 2 digit that SetAutoTrackingAngle sends, so Off is 0, FullBody is 1
        /// and UpperBody is 2.
        /// </summary>
        private void ParseAutoTrackingAngleStateResponse(Match match)
        {
            try
            {
                var resAutoTrackingAngleState = match.Groups["AutoTrackingAngleState"].Value;

                ClassLogger.Verbose("[{Device}]: Parsing Auto Tracking Angle State: [{AutoTrackingAngleState}]", this,
                    resAutoTrackingAngleState);

                // Values outside 0 to 2 leave the stored angle as it was.
                if (int.TryParse(resAutoTrackingAngleState, out var autoTrackingAngleStateResponse) &&
                    autoTrackingAngleStateResponse is >= 0 and <= 2)
                {
                    AutoTrackingAngleState = (AutoTrackingAngleState)autoTrackingAngleStateResponse;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Mirrors AutoTrackingAutoStartOn and AutoTrackingAutoStartOff, using the digit after
        /// OSL:BD.
        /// </summary>
        private void ParseAutoTrackingAutoStartResponse(Match match)
        {
            try
            {
                var resAutoTrackingAutoStart = match.Groups["AutoTrackingAutoStart"].Value;

                ClassLogger.Verbose("[{Device}]: Parsing Auto Tracking Auto Start: [{AutoTrackingAutoStart}]", this, resAutoTrackingAutoStart);

                switch (resAutoTrackingAutoStart)
                {
                    case "0":
                        IsAutoTrackingAutoStartOn = false;
                        break;
                    case "1":
                        IsAutoTrackingAutoStartOn = true;
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }

        #endregion Camera Info

        #region Camera Focus

        #region Focus
        /// <inheritdoc cref="IDorrorelCameraFocus"/>
        public int CurrentFocus
        {
            get => _currentFocus;
            // The setter bypasses UpdateProperty, and CameraStateEventArgs carries no focus field,
            // so focus changes never raise CameraStateChanged.
            internal set => _currentFocus = value;
        }

        /// <inheritdoc cref="IDorrorelCameraFocus"/>
        public bool IsAutoFocusOn
        {
            get => _isAutoFocusOn;
            internal set => UpdateProperty(ref _isAutoFocusOn, value);
        }

        /// <summary>
        /// Ignored while autofocus is on, judged by the stored flag from the last poll or
        /// FocusAuto/FocusManual reply.
        /// </summary>
        public void FocusFar()
        {
            if (_isAutoFocusOn)
            {
                return;
            }

            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Focus Far", this);
                // Sends the target as three uppercase hex digits, for example a stored focus of
                // 1365 becomes 1465, which is sent as "5B9".
                var res = await SendCommand(
                    GetFullPtzCommand($"%23AXF{IncreasedFocus():X3}"));
                // Drops the first three characters of the reply and parses the rest as the new
                // focus; for "Err", the remaining empty string fails the parse and focus stays
                // unchanged.
                ParseFocusValue(res[3..]);
            });
        }

        public void FocusNear()
        {
            if (_isAutoFocusOn)
            {
                return;
            }

            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Zooming Near", this);
                var res = await SendCommand(
                    GetFullPtzCommand($"%23AXF{DecreasedFocus():X3}"));

                // The new focus is taken from the camera's reply, not from the value that was
                // sent, so the stored focus follows the camera.
                ParseFocusValue(res[3..]);
            });
        }
        #endregion

        #region Auto Focus On
        /// <inheritdoc cref="IDorrorelCameraFocus"/>
        public void FocusAuto()
        {
            // Sets the flag only when the reply is exactly "d11"; UpdateCameraState is called
            // either way, but it raises an event only if the flag changed.
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Focus set to Auto", this);

                // "%23" is the URL encoding of "#", so the camera receives the command with a
                // leading hash.
                if (await SendCommand(GetFullPtzCommand("%23D11")) == "d11") IsAutoFocusOn = true;

                UpdateCameraState();
            });
        }

        /// <inheritdoc cref="IDorrorelCameraFocus"/>
        public void FocusManual()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Focus set to Manual", this);

                if (await SendCommand(GetFullPtzCommand("%23D10")) == "d10") IsAutoFocusOn = false;

                UpdateCameraState();
            });
        }
        /// <summary>
        /// Clamps at 4095: a stored 4000 becomes 4100 and is cut to 4095 ("FFF" once formatted).
        /// </summary>
        private int IncreasedFocus()
        {
            var val = _currentFocus + FOCUS_STEP;
            return val < 4095 ? val : 4095;
        }

        private int DecreasedFocus()
        {
            // Clamps at 1365: a stored 1400 becomes 1300 and is raised to 1365.
            var val = _currentFocus - FOCUS_STEP;
            return val > 1365 ? val : 1365;
        }
        #endregion

        #endregion

        #region IDorrorelPanControl

        /// <summary>
        /// Gets or sets the pan-tilt speed attribute represented by a <see cref="ushort">unsigned integer
        /// atom</see>. Allowed values include one (slowest speed) to forty-nine (fastest speed).
        /// </summary>
        public ushort PanTiltSpeed
        {
            // Speed changes take effect with the next movement command, because the direction
            // speeds below are computed when each command is sent.
            get => _panTiltSpeed;
            set
            {
                // Out-of-range values are clamped, not rejected: 0 becomes 1 and 60 becomes 49.
                switch (value)
                {
                    case > 49:
                        _panTiltSpeed = 49;
                        break;
                    case < 1:
                        _panTiltSpeed = 1;
                        break;
                    default:
                        _panTiltSpeed = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Speeds are offsets from 50, which PanStop sends to halt: at speed 25, up and right send
        /// 75 and down and left send 25; at 49 they send 99 and 01.
        /// </summary>
        private ushort UpSpeed => (ushort)(50 + _panTiltSpeed);
        private ushort DownSpeed => (ushort)(50 - _panTiltSpeed);
        private ushort LeftSpeed => (ushort)(50 - _panTiltSpeed);
        private ushort RightSpeed => (ushort)(50 + _panTiltSpeed);

        public void Up()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Moving Up", this);
                // The "00" format always gives two digits, which the clamped range keeps between
                // 01 and 99.
                return await SendCommand(GetFullPtzCommand($"%23T{UpSpeed:00}"));
            });
        }

        public void Down()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Moving Down", this);
                return await SendCommand(GetFullPtzCommand($"%23T{DownSpeed:00}"));
            });
        }

        public void Left()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Moving Left", this);
                return await SendCommand(GetFullPtzCommand($"%23P{LeftSpeed:00}"));
            });
        }

        public void Right()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Moving Right", this);
                return await SendCommand(GetFullPtzCommand($"%23P{RightSpeed:00}"));
            });
        }

        public void PanStop()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Stopping Pan Movement", this);

                // Pan and tilt each need their own stop command, and both go through the semaphore
                // in this order.
                await SendCommand(GetFullPtzCommand("%23P50"));
                await SendCommand(GetFullPtzCommand("%23T50"));

                // If no preset was marked, there is no change to report, so no state event is
                // raised.
                if (LastPreset == 0) return;

                LastPreset = 0;

                UpdateCameraState();
            });
        }

        #endregion IDorrorelPanControl

        #region IDorrorelPowerControl

        /// <summary>
        /// Success is recognised by the reply "p1", not by an echo of the command; LastPreset is
        /// cleared because the camera's position is no longer known.
        /// </summary>
        public void PowerOn()
        {
            ClassLogger.Debug("[{Device}]: Powering On", this);

            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullPtzCommand("%23O1"));
                // "Err" or any other reply leaves IsPoweredOn unchanged; the next poll can still
                // correct it.
                if (res == "p1")
                {
                    IsPoweredOn = true;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        public void PowerOff()
        {
            ClassLogger.Debug("[{Device}]: Powering Off", this);

            Task.Run(async () =>
            {
                var res = await SendCommand(GetFullPtzCommand("%23O0"));
                if (res == "p0")
                {
                    IsPoweredOn = false;
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        #endregion IDorrorelPowerControl

        #region IDorrorelPreset

        /// <summary>
        /// Sends two commands in a row; only the reply to the second, the same R command
        /// RecallPreset sends, decides whether LastPreset is updated.
        /// </summary>
        public void SetPreset(byte presetNumber)
        {
            ClassLogger.Debug("[{Device}]: Setting Preset {PresetNumber}", this, presetNumber);

            // Only presets 1 to 10 are accepted; other values return silently, without logging a
            // warning or raising an error.
            if (presetNumber is < 1 or > 10) return;

            Task.Run(async () =>
            {
                // Converts to the camera's numbering that starts at zero, so preset 1 is sent as
                // "00" and preset 10 as "09".
                presetNumber--;

                // The reply to this first command is not checked.
                await SendCommand(GetFullPtzCommand($"%23M{presetNumber:D2}"));
                var res = await SendCommand(GetFullPtzCommand($"%23R{presetNumber:D2}"));

                // The expected reply has the form "s" plus the same two digits, for example "s03"
                // for caller preset 4.
                if (res == $"s{presetNumber:D2}")
                {
                    // Converts back to numbering from one, so LastPreset matches the number the
                    // caller passed.
                    presetNumber++;

                    LastPreset = presetNumber;

                    UpdateCameraState();
                }
            });
        }

        public void RecallPreset(byte presetNumber)
        {
            ClassLogger.Debug("[{Device}]: Recalling Preset {PresetNumber}", this, presetNumber);

            if (presetNumber is < 1 or > 10) return;

            Task.Run(async () =>
            {
                // Same conversion as SetPreset: caller presets 1 to 10 are sent as 00 to 09.
                presetNumber--;

                var res = await SendCommand(GetFullPtzCommand($"%23R{presetNumber:D2}"));

                if (res == $"s{presetNumber:D2}")
                {
                    presetNumber++;

                    LastPreset = presetNumber;

                    UpdateCameraState();
                }
            });
        }

        /// <summary>
        /// Clears the stored preset marker after the camera answers with "s" plus the number,
        /// matching the replies that SetPreset and RecallPreset check.
        /// </summary>
        public void ClearPreset(byte presetNumber)
        {
            ClassLogger.Debug("[{Device}]: Clearing Preset {PresetNumber}", this, presetNumber);

            if (presetNumber is < 1 or > 10) return;

            Task.Run(async () =>
            {
                presetNumber--;

                // Uses the same two-digit preset numbers that start at zero, for example "%23C00"
                // for caller preset 1.
                var res = await SendCommand(GetFullPtzCommand($"%23C{presetNumber:D2}"));
                if (res == $"s{presetNumber:D2}")
                {
                    LastPreset = 0;

                    UpdateCameraState();
                }
            });
        }

        #endregion IDorrorelPreset

        #region IDorrorelZoomControl

        /// <summary>
        /// Gets or sets the zoom speed attribute represented by a <see cref="ushort">unsigned integer
        /// atom</see>. Values include one (slowest speed) to forty-nine (fastest speed).
        /// </summary>
        /// <remarks>
        /// The lower limit of this value is 1.
        /// </remarks>
        public ushort ZoomSpeed
        {
            get => _zoomSpeed;
            set
            {
                switch (value)
                {
                    case > 49:
                        _zoomSpeed = 49;
                        break;
                    case < 1:
                        _zoomSpeed = 1;
                        break;
                    default:
                        _zoomSpeed = value;
                        break;
                }
            }
        }

        /// <summary>
        /// At the default speed of 25, zooming in sends Z75 and zooming out sends Z25; Z50 stops
        /// the zoom.
        /// </summary>
        private ushort ZoomInSpeed => (ushort)(50 + _zoomSpeed);
        private ushort ZoomOutSpeed => (ushort)(50 - _zoomSpeed);

        public void ZoomOut()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Zooming Out", this);
                // The reply is returned from the task but never read, so failures appear only
                // through Status and ErrorReceived.
                return await SendCommand(GetFullPtzCommand($"%23Z{ZoomOutSpeed:00}"));
            });
        }

        public void ZoomIn()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Zooming In", this);
                return await SendCommand(GetFullPtzCommand($"%23Z{ZoomInSpeed:00}"));
            });
        }

        public void ZoomStop()
        {
            Task.Run(async () =>
            {
                ClassLogger.Debug("[{Device}]: Stopping Zoom Movement", this);

                // One stop command covers the zoom; the preset marker is then cleared only if it
                // was set.
                await SendCommand(GetFullPtzCommand("%23Z50"));

                if (LastPreset == 0) return;

                LastPreset = 0;

                UpdateCameraState();
            });
        }

        #endregion IDorrorelZoomControl

        #region Event Handling

        ///<inheritdoc cref="IDorrorelCamera"/>
        public event EventHandler<CameraStateEventArgs> CameraStateChanged;

        /// <summary>
        /// Event that is raised when an error is received from the camera.
        /// </summary>
        public event EventHandler<ErrorMessageEventArgs> ErrorReceived;

        /// <summary>
        /// Updates a property value and marks the state as pending changes if the new value differs from the
        /// current value.
        /// </summary>
        /// <typeparam name="T">The type of the property value.</typeparam>
        /// <param name="field">Reference to the backing field that stores the property value.</param>
        /// <param name="newValue">The new value to set.</param>
        /// <remarks>
        /// This method ensures that state changes are only sent when an actual change occurs,
        /// preventing unnecessary event notifications.
        /// </remarks>
        private void UpdateProperty<T>(ref T field, T newValue)
        {
            // Uses the type's default equality, so strings compare by value and enums by their
            // numeric value.
            if (EqualityComparer<T>.Default.Equals(field, newValue)) return;
            field = newValue;
            // The flag stays set until the next UpdateCameraState call, so changes from several
            // setters are reported together.
            _pendingChanges = true;
        }

        /// <summary>
        /// Raises the CameraStateChanged event with the current camera state if there are pending changes.
        /// </summary>
        /// <remarks>
        /// This method is typically called after multiple properties have been updated to send a
        /// single notification with all the changes. It resets the pending changes flag after
        /// sending the notification.
        /// </remarks>
        private void UpdateCameraState()
        {
            // Without pending changes no event is raised, which keeps repeated identical polls
            // quiet.
            if (!_pendingChanges) return;

            // Cleared before building the event arguments; a change recorded by another thread in
            // the meantime waits for the next call.
            _pendingChanges = false;

            // A snapshot of all reported properties at this moment, whichever of them actually
            // changed.
            var args = new CameraStateEventArgs
            {
                IsPoweredOn = IsPoweredOn,
                LastPreset = LastPreset,
                IsAutoTrackingOn = IsAutoTrackingOn,
                AutoTrackingStatus = AutoTrackingStatus,
                IsAutoTrackingAutoStartOn = IsAutoTrackingAutoStartOn,
                AutoTrackingAngle = AutoTrackingAngleState,
                Title = Title,
                IsAutoFocusOn = IsAutoFocusOn,
            };

            CameraStateChanged?.Invoke(this, args);
        }

        #endregion Event Handling

        #region IDorrorelLogger

        /// <summary>
        /// Every logger assigned here gets this class as its context before it is stored.
        /// </summary>
        public Serilog.ILogger ClassLogger {get => _classLogger;
            set => _classLogger = value.ForContext<PanasonicAwSeriesDriver>();}

        public string IpAddress
        {
            get => _ipAddress.ToString();
            set
            {
                // A string that cannot be parsed becomes IPAddress.None, which is an IPv4 value,
                // so it passes the check below, is stored, and commands stop being sent.
                if (!IPAddress.TryParse(value, out var ip))
                {
                    ClassLogger.Warning("[Device]: [{IPAddress}] in configuration is not a Valid IP Address", value);
                    ip = IPAddress.None;
                }

                // A valid IPv6 address is rejected with a warning, and the previous address stays
                // in place.
                if (!IsIpv4(ip))
                {
                    ClassLogger.Warning("[{Device}]: [{IPAddress}] is not a Valid IPv4 Address", this, value);
                    return;
                }

                _ipAddress = ip;
            }

        }
        #endregion IDorrorelLogger
    }
}
