// STAND-IN launcher: starts one of the stand-in servers in this folder on 127.0.0.1.
//   dotnet run --project stubs/brimeVel.StandIns -- mud 4000 [--tls]
//   dotnet run --project stubs/brimeVel.StandIns -- legendhub 4080
using brimeVel.StandIns;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: mud PORT [--tls] | legendhub PORT");
    return 2;
}

using IDisposable server = args[0] switch
{
    "mud" => new StandInMudServer(port, args.Contains("--tls")),
    "legendhub" => new StandInLegendHubServer(port),
    _ => throw new ArgumentException($"unknown stand-in '{args[0]}'"),
};
Console.WriteLine($"{args[0]} stand-in listening on 127.0.0.1:{port}; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
