// Runs the timestamp authority stand-in (StandIn.cs) until it is stopped (Ctrl+C, SIGTERM):
//   dotnet stubs/Tsa/bin/Debug/net10.0/TsaStandIn.dll [port]
// and prints the URL the signing dialog's timestamp server (or the date and time stamp) points at.
using TsaStandIn;

using var server = new StandIn(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(server.Url);
Thread.Sleep(Timeout.Infinite);
