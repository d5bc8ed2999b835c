// Stand-in for a Panasonic AW-series camera, a device that isn't here.
// Usage: dotnet run --project stubs/AwCamera -- <port> <title>
using System;
using System.Globalization;
using System.Threading;
using AwCamera;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8080;
var title = args.Length > 1 ? args[1] : "AW-STANDIN";

using var camera = new StandInCamera(port, title);
camera.Start();
Console.WriteLine($"Stand-in camera {title} listening on http://127.0.0.1:{port}/");
Thread.Sleep(Timeout.Infinite);
