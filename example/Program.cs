// Example host: builds the driver as a control system would, prints what it reports and runs one
// command a line from standard input.
// Usage: dotnet run --project example -- <camera IPv4 address or hostname> [port]
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using BriveRa;
using Dorrorel_Core.Interfaces.Communications;

// Also the help text, printed again for any line that matches no command.
const string Commands = "power on|off, up, down, left, right, stop, speed N, zoom in|out|stop, zoomspeed N, " +
                        "preset set|recall|clear N, tracking on|off|start|stop, autostart on|off, " +
                        "angle off|fullbody|upperbody, focus far|near|auto|manual, quit";

// Without an address there is nothing to connect to, so exit with code 1.
if (args.Length < 1)
{
    Console.WriteLine("Usage: example <camera IPv4 address or hostname> [port]");
    return 1;
}

var config = new DorrorelRemoteDeviceConfiguration.NetworkConfiguration
{
    Port = args.Length > 1 ? ushort.Parse(args[1], CultureInfo.InvariantCulture) : (ushort)80,
};
// A literal address goes straight to IpAddress. Any other text goes to Hostname, which the driver
// resolves itself.
if (IPAddress.TryParse(args[0], out _)) config.IpAddress = args[0];
else config.Hostname = args[0];

var driver = new PanasonicAwSeriesDriver(config);
// Handlers are attached before Register so the first polled state and status are printed too.
driver.CameraStateChanged += (_, e) => Console.WriteLine(
    $"State: power {e.IsPoweredOn}, title {e.Title}, preset {e.LastPreset}, tracking {e.IsAutoTrackingOn} " +
    $"{e.AutoTrackingStatus}, auto start {e.IsAutoTrackingAutoStartOn}, angle {e.AutoTrackingAngle}, auto focus {e.IsAutoFocusOn}");
driver.StatusChanged += (_, e) => Console.WriteLine($"Status: {e.Status}");
driver.ErrorReceived += (_, e) => Console.WriteLine($"Error: {e.Message}");
driver.Register();
Console.WriteLine("Commands: " + Commands);

string line;
// A null from ReadLine means end of input and ends the loop, as does "quit" with surrounding
// spaces.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // RemoveEmptyEntries keeps repeated spaces from making empty words.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // ElementAtOrDefault gives null for a missing word. The word count makes extra trailing words
    // fall through to the help text.
    switch ((words.ElementAtOrDefault(0), words.ElementAtOrDefault(1), words.Length))
    {
        case ("power", "on", 2): driver.PowerOn(); break;
        case ("power", "off", 2): driver.PowerOff(); break;
        case ("up", null, 1): driver.Up(); break;
        case ("down", null, 1): driver.Down(); break;
        case ("left", null, 1): driver.Left(); break;
        case ("right", null, 1): driver.Right(); break;
        case ("stop", null, 1): driver.PanStop(); break;
        // A speed that does not parse as a ushort falls through to the help text instead of
        // throwing.
        case ("speed", _, 2) when ushort.TryParse(words[1], out var speed): driver.PanTiltSpeed = speed; break;
        case ("zoom", "in", 2): driver.ZoomIn(); break;
        case ("zoom", "out", 2): driver.ZoomOut(); break;
        case ("zoom", "stop", 2): driver.ZoomStop(); break;
        case ("zoomspeed", _, 2) when ushort.TryParse(words[1], out var speed): driver.ZoomSpeed = speed; break;
        // byte.TryParse takes 0 to 255. The driver itself refuses presets out of its range, such
        // as 0 or 11.
        case ("preset", "set", 3) when byte.TryParse(words[2], out var preset): driver.SetPreset(preset); break;
        case ("preset", "recall", 3) when byte.TryParse(words[2], out var preset): driver.RecallPreset(preset); break;
        case ("preset", "clear", 3) when byte.TryParse(words[2], out var preset): driver.ClearPreset(preset); break;
        case ("tracking", "on", 2): driver.AutoTrackingOn(); break;
        case ("tracking", "off", 2): driver.AutoTrackingOff(); break;
        case ("tracking", "start", 2): driver.AutoTrackingStart(); break;
        case ("tracking", "stop", 2): driver.AutoTrackingStop(); break;
        case ("autostart", "on", 2): driver.AutoTrackingAutoStartOn(); break;
        case ("autostart", "off", 2): driver.AutoTrackingAutoStartOff(); break;
        case ("angle", "off", 2): driver.SetAutoTrackingAngle(AutoTrackingAngleState.Off); break;
        case ("angle", "fullbody", 2): driver.SetAutoTrackingAngle(AutoTrackingAngleState.FullBody); break;
        case ("angle", "upperbody", 2): driver.SetAutoTrackingAngle(AutoTrackingAngleState.UpperBody); break;
        case ("focus", "far", 2): driver.FocusFar(); break;
        case ("focus", "near", 2): driver.FocusNear(); break;
        case ("focus", "auto", 2): driver.FocusAuto(); break;
        case ("focus", "manual", 2): driver.FocusManual(); break;
        default: Console.WriteLine("Commands: " + Commands); break;
    }
}

// Stops the driver before the process exits.
driver.Unregister();
return 0;
