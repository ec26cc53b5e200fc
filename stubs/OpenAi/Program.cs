// Runs the AI provider stand-in (StandIn.cs) until it is stopped (Ctrl+C, SIGTERM):
//   dotnet stubs/OpenAi/bin/Debug/net10.0/OpenAiStandIn.dll [port] [key] [model…]
// and prints the base URL an AI profile ("Local (custom URL)") points at.
using OpenAiStandIn;

using var server = new StandIn(args.Length > 0 ? int.Parse(args[0]) : 0,
    args.Length > 1 && args[1].Length > 0 ? args[1] : null, args.Skip(2).ToArray());
Console.WriteLine(server.BaseUrl);
Thread.Sleep(Timeout.Infinite);
