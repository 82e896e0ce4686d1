/*
 * Running with --pair performs console pairing and exits with its status before the platform
 * check, so pairing does not depend on the OS. Otherwise the program needs macOS or Linux and runs
 * the print worker in a generic host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ralvirix.Print.Agent;

if (args.Contains("--pair", StringComparer.OrdinalIgnoreCase))
{
    Environment.ExitCode = await ConsolePairing.RunAsync(args);
    return;
}
if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
{
    throw new PlatformNotSupportedException(
        "This build of Ralvirix Print Agent requires macOS or Linux.");
}

var builder = Host.CreateApplicationBuilder(args);
// Binds the Agent configuration section onto AgentOptions, so keys that are not set keep the
// defaults declared there.
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
builder.Services.AddSingleton(new HttpClient());
builder.Services.AddSingleton<PrintCloudClient>();
builder.Services.AddSingleton<DeviceCredentialStore>();
builder.Services.AddSingleton<JobJournal>();
builder.Services.AddSingleton<IPrinter, CupsPrinter>();
builder.Services.AddHostedService<PrintWorker>();
await builder.Build().RunAsync();
