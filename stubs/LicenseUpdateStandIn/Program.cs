// Runs the licence-server and update-server stand-ins of 001_GalneNo on 127.0.0.1:8471 and :8472,
// the addresses of the setup_url.ini shipped with the program, writes that setup_url.ini into the
// program folder again (lines: get licence, drop licence, version, update, trial) and puts the update
// server's certificate beside it as standin-update.cer, for the machine to trust.
// Usage: LicenseUpdateStandIn <program folder> <version> [installer.exe] [release note]
using LicenseUpdateStandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: LicenseUpdateStandIn <program folder> <version> [installer.exe] [release note]");
    return 2;
}

byte[]? installer = args.Length > 2 ? File.ReadAllBytes(args[2]) : null;
using var licence = new LicenseServer(8471);
await using var update = new UpdateServer(args[1], args.Length > 3 ? args[3] : "", installer, 8472);

File.WriteAllLines(Path.Combine(args[0], "setup_url.ini"),
    new[] { licence.GetLicense, licence.DropLicense, update.Version, update.Download, licence.Trial });
File.WriteAllBytes(Path.Combine(args[0], "standin-update.cer"), update.Certificate);
Console.WriteLine($"licence server {licence.BaseAddress}, update server {update.BaseAddress}; Ctrl+C ends");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
