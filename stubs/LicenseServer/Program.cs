// Stand-in licence and telemetry server for running and testing Aperture: it refuses every licence request.
// Usage: dotnet run --project stubs/LicenseServer -- [port]   (or LICENSE_SERVER_PORT; 0 picks a free port)
using LicenseServer;

string? arg = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LICENSE_SERVER_PORT");
int port = string.IsNullOrEmpty(arg) ? 5089 : int.Parse(arg);

using var server = new LicenseServerStub();
Console.WriteLine($"Licence stand-in listening on {server.Start(port)}");

var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
