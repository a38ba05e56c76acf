// Stand-in program: serves every stand-in of this folder on 127.0.0.1.
// Usage: dotnet run --project stubs -- PORT [FOLDER]
// FOLDER holds what the stand-ins serve (site/, updates/, releases/, ...); the current folder by default.
using IxdeTro.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string root = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
var host = await StubHost.StartAsync(port, root);
Console.WriteLine($"Stand-ins on {host.BaseUrl}, serving {Path.GetFullPath(root)}");
await host.App.WaitForShutdownAsync();
