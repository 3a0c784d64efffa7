/*
 * Runs the stand-in AMC device (see AmcDevice.cs) until Ctrl+C:
 *   dotnet run --project stubs/AmcDevice -- [--address 127.0.0.1] [--port 10001] [--serial 12345678901234]
 *     [--mac 0011223344AA] [--no-smartsec] [--hsc <master key hex> <date yyyyMMdd>]
 * --hsc (with SmartSec off) gives it an HSC session with a random identifier.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Ixdalin.Net.Amc.Communications.Stubs;

string Option(string name, string fallback, int offset = 1)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 ? args[index + offset] : fallback;
}

var endPoint = new IPEndPoint(IPAddress.Parse(Option("--address", "127.0.0.1")), int.Parse(Option("--port", "10001")));
var hscSession = args.Contains("--hsc")
    ? new HscSession(Convert.FromHexString(Option("--hsc", null)), Option("--hsc", null, 2), RandomNumberGenerator.GetBytes(16))
    : null;
using var device = new AmcDevice(endPoint, Option("--serial", "12345678901234"), PhysicalAddress.Parse(Option("--mac", "0011223344AA")), !args.Contains("--no-smartsec"), hscSession);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
await device.StartAsync(stop.Token);
Console.WriteLine($"Stand-in AMC device {device.SerialNumber} listening on {endPoint}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { });
