using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

// The device token and the journal live in the agent's one state directory, so no two tests run
// at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvirix.Print.Agent.Tests;

/// <summary>
/// Stands for the Ralvirix Print service: hands out the queued jobs one a claim and records every
/// call, e.g. ("/api/v1/agent/status.php", {"status":"completed",...}, lease header).
/// </summary>
internal sealed class FakeService(params (PrintJob Job, string Content)[] jobs) : HttpMessageHandler
{
    private readonly Queue<(PrintJob Job, string Content)> pending = new(jobs);
    public readonly List<(string Path, JsonElement Body, string? Lease)> Calls = [];

    public List<JsonElement> Reports { get { lock (Calls) return Calls.Where(call => call.Path == "/api/v1/agent/status.php").Select(call => call.Body).ToList(); } }

    public bool Finished => Reports.Count(report => report.GetProperty("status").GetString() is "completed" or "failed") == jobs.Length;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        lock (Calls) Calls.Add((path, body, request.Headers.TryGetValues("X-Lease-Token", out var lease) ? lease.Single() : null));
        HttpContent content = path switch
        {
            "/api/v1/agent/pair.php" => JsonContent.Create(new { device_token = "device-token-0123456789abcdef" }),
            "/api/v1/agent/claim.php" => JsonContent.Create(new { jobs = pending.TryDequeue(out var next) ? new[] { next.Job } : [] }),
            _ when path.StartsWith("/content/") => new ByteArrayContent(Encoding.UTF8.GetBytes(jobs.First(job => "/content/" + job.Job.Id == path).Content)),
            _ => new StringContent("")
        };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }
}

/// <summary>
/// Stands for lpstat, lp, pdfinfo and pdftoppm behind CupsPrinter's runner; keeps lp's arguments
/// and the bytes of the file it was handed.
/// </summary>
internal sealed class FakeCups
{
    public string LpOutput = "request id is Front-42 (1 file(s))\n";
    public readonly List<(string Name, string[] Args, byte[] File)> Calls = [];

    public IEnumerable<(string Name, string[] Args, byte[] File)> Lp => Calls.Where(call => call.Name == "lp");

    public async Task<string> RunAsync(string name, string[] args, CancellationToken token)
    {
        Calls.Add((name, args, name == "lp" ? File.ReadAllBytes(args[^1]) : []));
        if (name == "pdftoppm")
        {
            // A 576 x 300 page, black on its first row: three bands of 128, 128 and 44 rows.
            var pixels = Enumerable.Range(0, 576 * 300).Select(index => (byte)(index < 576 ? 0 : 255));
            await File.WriteAllBytesAsync(args[^1] + ".pgm", [.. Encoding.ASCII.GetBytes("P5\n576 300\n255\n"), .. pixels], token);
        }
        return name switch
        {
            "lpstat" => "printer Front is idle.  enabled since Sun 13 Dec 2026\nprinter Receipt is idle.\n",
            "lp" => LpOutput,
            "pdfinfo" => "Pages:          1\nPage    1 size:  226.8 x 300 pts\nPage    1 rot:   0\n",
            _ => ""
        };
    }

    public CupsPrinter Printer(params string[] escPosPrinters) => new(RunAsync, false, NullLogger<CupsPrinter>.Instance, escPosPrinters);
}

internal static class Agent
{
    public static PrintJob Job(string printer = "Front", string contentType = "text/plain", string? mode = null, int copies = 1)
    {
        var id = Guid.NewGuid().ToString("N");
        return new(id, "Title", printer, contentType, copies, "lease-" + id, "https://print.test/content/" + id, mode);
    }

    /// <summary>
    /// Runs PrintWorker as the host joins it until every job is reported completed or failed.
    /// </summary>
    public static async Task RunAsync(FakeService service, FakeCups cups)
    {
        var options = Options.Create(new AgentOptions { ServiceUrl = "https://print.test/", PairingCode = "ABCDE12345" });
        var cloud = new PrintCloudClient(new HttpClient(service), options, new DeviceCredentialStore(), NullLogger<PrintCloudClient>.Instance);
        var worker = new PrintWorker(cloud, cups.Printer(), new JobJournal(), options, NullLogger<PrintWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !service.Finished && DateTime.UtcNow < deadline;) await Task.Delay(50);
        await worker.StopAsync(CancellationToken.None);
    }
}
