// Stand-in for a Panasonic AW-series camera, a device that isn't here. It keeps the camera's state
// and answers the HTTP CGI commands that the driver sends, on 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AwCamera
{
    /// <summary>
    /// Answers /cgi-bin/aw_ptz, /cgi-bin/aw_cam and /live/camdata.html; anything else gets HTTP 400.
    /// </summary>
    public class StandInCamera : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _title;
        private bool _isPoweredOn;
        private bool _isAutoFocusOn = true;
        private int _lastPreset;
        // Focus value, 1365..4095.
        private int _focus = 0x800;
        // OSL values: B6 tracking enabled, B7 angle, BB tracking status, BD auto start.
        private readonly Dictionary<string, string> _osl = new() { ["B6"] = "0", ["B7"] = "0", ["BB"] = "0", ["BD"] = "0" };

        public StandInCamera(int port, string title)
        {
            _title = title;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// Commands received on the CGI paths, URL-decoded, in order.
        /// </summary>
        public ConcurrentQueue<string> Commands { get; } = new();

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var path = context.Request.Url.AbsolutePath;
                var command = context.Request.QueryString["cmd"] ?? "";
                var reply = path switch
                {
                    "/cgi-bin/aw_ptz" => Ptz(command),
                    "/cgi-bin/aw_cam" => Cam(command),
                    "/live/camdata.html" => CameraData(),
                    _ => null,
                };
                if (path.StartsWith("/cgi-bin/")) Commands.Enqueue(command);
                Console.WriteLine($"{context.Request.Url.PathAndQuery} -> {reply?.Replace('\n', ' ') ?? "400"}");

                context.Response.StatusCode = reply == null ? 400 : 200;
                var body = Encoding.ASCII.GetBytes(reply ?? "");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private string Ptz(string command)
        {
            if (Regex.IsMatch(command, @"^#O[01]$"))
            {
                _isPoweredOn = command[2] == '1';
                return "p" + command[2];
            }
            // Pan, tilt and zoom move at the given speed (50 stops); only the echo is kept.
            if (Regex.IsMatch(command, @"^#[PTZ]\d\d$")) return command[1..];
            if (Regex.IsMatch(command, @"^#[MRC]\d\d$"))
            {
                if (command[1] != 'C') _lastPreset = int.Parse(command[2..], CultureInfo.InvariantCulture);
                return "s" + command[2..];
            }
            if (Regex.IsMatch(command, @"^#AXF[0-9A-F]{3}$"))
            {
                _focus = int.Parse(command[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return "axf" + command[4..];
            }
            if (Regex.IsMatch(command, @"^#D1[01]$"))
            {
                _isAutoFocusOn = command[3] == '1';
                return "d1" + command[3];
            }
            return null;
        }

        private string Cam(string command)
        {
            if (command == "QSL:BB") return "OSL:BB:" + _osl["BB"];

            var match = Regex.Match(command, @"^OSL:(B6|B7|BD|BC):(\d)$");
            if (!match.Success) return null;

            // Starting (1) or stopping (0) tracking sets the tracking status BB.
            _osl[match.Groups[1].Value == "BC" ? "BB" : match.Groups[1].Value] = match.Groups[2].Value;
            return command;
        }

        private string CameraData()
        {
            return $"p{(_isPoweredOn ? 1 : 0)}\nTITLE:{_title}\nd1{(_isAutoFocusOn ? 1 : 0)}\naxf{_focus:X3}\ns{_lastPreset:D2}\n" +
                   $"OSL:B6:{_osl["B6"]}\nOSL:B7:{_osl["B7"]}\nOSL:BB:{_osl["BB"]}\nOSL:BD:{_osl["BD"]}\n";
        }
    }
}
