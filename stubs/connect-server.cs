/*
 * Stand-in for the game's Connect Server, for runs on a development machine; not part of the
 * launcher. It only accepts TCP connections, so the launcher's TCP status probe reads Online, and
 * closes each one at once. Run: dotnet run stubs/connect-server.cs -- [host] [port]
 * (defaults 127.127.127.127 and 44406).
 */
using System.Net;
using System.Net.Sockets;

var host = args.Length > 0 ? args[0] : "127.127.127.127";
var port = args.Length > 1 ? int.Parse(args[1]) : 44406;

var listener = new TcpListener(IPAddress.Parse(host), port);
listener.Start();
Console.WriteLine($"Connect Server stand-in listening on {host}:{port}");

while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
}
