/*
 * Runs a print agent that pairs with a cloud service, reports its installed printers, then polls
 * for print jobs, downloads and prints each one and reports its status. PrintCloudClient wraps
 * every HTTP call and PrintWorker drives the loop around it. Pairing has to come first, because
 * every other request sends the stored device token as a bearer token. A local journal of
 * completed job ids lets a job that was printed but not confirmed be reported again without
 * printing it twice. ReceiptRaster turns a grayscale image into ESC/POS raster command chunks.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Ralvirix.Print.Agent;

/// <summary>
/// Sent at pairing and with every status report.
/// </summary>
public static class AgentVersion { public const string Current = "1.2.3"; }

public sealed class PrintCloudClient
{
    private readonly HttpClient http;
    private readonly AgentOptions config;
    private readonly DeviceCredentialStore credentials;
    private readonly ILogger<PrintCloudClient> logger;

    public PrintCloudClient(HttpClient http, IOptions<AgentOptions> options, DeviceCredentialStore credentials, ILogger<PrintCloudClient> logger)
    {
        this.http = http; this.credentials = credentials; this.logger = logger; config = options.Value;
    }

    /// <summary>
    /// Does nothing once a token is stored, so PairingCode is only needed on the first start; a
    /// successful pairing saves the token and later starts skip this call.
    /// </summary>
    public async Task EnsurePairedAsync(CancellationToken cancellationToken)
    {
        if (credentials.Exists()) return;
        if (string.IsNullOrWhiteSpace(config.PairingCode)) throw new InvalidOperationException("Set Agent:PairingCode for the first start.");
        using var response = await http.PostAsJsonAsync(Url("/api/v1/agent/pair.php"), new { pairingCode = config.PairingCode, agentVersion = AgentVersion.Current }, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A null body throws before anything is saved, so pairing is tried again on the next
        // cycle.
        var payload = await response.Content.ReadFromJsonAsync<PairResponse>(cancellationToken) ?? throw new InvalidOperationException("Pair response was empty.");
        credentials.Save(payload.DeviceToken);
        logger.LogInformation("Agent paired successfully. Remove PairingCode from configuration before restarting.");
    }

    /// <summary>
    /// Each printer name is sent as both name and displayName, and isDefault is always false.
    /// </summary>
    public async Task SyncPrintersAsync(IEnumerable<string> printers, CancellationToken cancellationToken)
    {
        using var request = Authorized(HttpMethod.Post, "/api/v1/agent/printers.php");
        request.Content = JsonContent.Create(new { printers = printers.Select(name => new { name, displayName = name, isDefault = false }) });
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Asks for at most one job per call. A null payload or null Jobs gives an empty list, so the
    /// poll loop just waits and polls again.
    /// </summary>
    public async Task<List<PrintJob>> ClaimAsync(CancellationToken cancellationToken)
    {
        using var request = Authorized(HttpMethod.Post, "/api/v1/agent/claim.php");
        request.Content = JsonContent.Create(new { limit = 1 });
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<ClaimedJobs>(cancellationToken);
        return payload?.Jobs ?? new();
    }

    public async Task<byte[]> DownloadAsync(PrintJob job, CancellationToken cancellationToken)
    {
        // ContentUrl is used as given, not joined to ServiceUrl. The lease token header ties the
        // download to this claim.
        using var request = Authorized(HttpMethod.Get, job.ContentUrl, true);
        request.Headers.Add("X-Lease-Token", job.LeaseToken);
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task ReportAsync(PrintJob job, string status, string? message, CancellationToken cancellationToken, PrintResult? result = null)
    {
        using var request = Authorized(HttpMethod.Post, "/api/v1/agent/status.php");
        // Without a result, as in the printing and failed reports, printerName falls back to the
        // job's printer and the spool fields are sent as empty strings.
        request.Content = JsonContent.Create(new { id = job.Id, leaseToken = job.LeaseToken, status, message, printerName = result?.PrinterName ?? job.PrinterName, spoolJobId = result?.SpoolJobId ?? "", spoolState = result?.SpoolState ?? "", agentVersion = AgentVersion.Current });
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private HttpRequestMessage Authorized(HttpMethod method, string path, bool absolute = false)
    {
        var request = new HttpRequestMessage(method, absolute ? path : Url(path));
        // The token is read from the store on each request, so one saved by EnsurePairedAsync is
        // used by the calls that follow it.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Read());
        return request;
    }

    /// <summary>
    /// Trailing slashes are trimmed from ServiceUrl, so a base with or without a final '/' gives
    /// exactly one slash before a path that starts with '/'.
    /// </summary>
    private string Url(string path) => config.ServiceUrl.TrimEnd('/') + path;
}

public interface IPrinter
{
    IEnumerable<string> InstalledPrinters();
    Task<PrintResult> PrintAsync(PrintJob job, byte[] content, CancellationToken cancellationToken);
}

public sealed class PrintWorker(PrintCloudClient cloud, IPrinter printer, JobJournal journal, IOptions<AgentOptions> options, ILogger<PrintWorker> logger) : BackgroundService
{
    private readonly AgentOptions config = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // After any failure this outer loop runs pairing and the printer sync again. An
        // OperationCanceledException during shutdown is swallowed, and then the loop condition
        // ends the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await cloud.EnsurePairedAsync(stoppingToken);
                await cloud.SyncPrintersAsync(printer.InstalledPrinters(), stoppingToken);
                while (!stoppingToken.IsCancellationRequested)
                {
                    foreach (var job in await cloud.ClaimAsync(stoppingToken)) await HandleAsync(job, stoppingToken);
                    // A PollSeconds of zero or less is clamped to one second.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, config.PollSeconds)), stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Any error other than a shutdown cancellation is logged, and after a 10 second
                // wait the whole cycle starts over.
                logger.LogError(exception, "Agent cycle failed; retrying.");
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }

    private async Task HandleAsync(PrintJob job, CancellationToken cancellationToken)
    {
        try
        {
            // The journal is checked first, so a job already printed is reported completed without
            // downloading or printing it again.
            if (journal.IsCompleted(job.Id)) { await cloud.ReportAsync(job, "completed", "Recovered from local completion journal", cancellationToken); return; }
            await cloud.ReportAsync(job, "printing", null, cancellationToken);
            var content = await cloud.DownloadAsync(job, cancellationToken);
            var result = await printer.PrintAsync(job, content, cancellationToken);
            // The job is journaled before the final report, so if that report fails, a later claim
            // of the same job takes the recovery path above.
            journal.MarkCompleted(job.Id);
            await cloud.ReportAsync(job, "completed", "Door het besturingssysteem geaccepteerd; fysieke papieruitvoer is niet bevestigd.", cancellationToken, result);
        }
        catch (Exception exception)
        {
            // Any failure is reported as failed with the exception message. An error while
            // reporting is only logged, so one job cannot stop the poll loop.
            logger.LogError(exception, "Job {JobId} failed", job.Id);
            try { await cloud.ReportAsync(job, "failed", exception.Message, cancellationToken); }
            catch (Exception reportError) { logger.LogError(reportError, "Could not report failure for {JobId}", job.Id); }
        }
    }
}

internal static class ReceiptRaster
{
    /// <summary>
    /// "escpos" always enables and "driver" always disables. A null mode enables only when the
    /// printer is in the configured list, compared without case; a null list gives false. Any other
    /// mode throws.
    /// </summary>
    internal static bool IsEnabled(string printer, string[]? configured, string? mode = null) => mode switch { "escpos" => true, "driver" => false, null => configured?.Any(name => string.Equals(name, printer, StringComparison.OrdinalIgnoreCase)) == true, _ => throw new ArgumentException("Unsupported printer mode.") };

    internal static IEnumerable<byte[]> Encode(byte[] luminance, int width, int height)
    {
        // The width must be 1 to 576 and a multiple of 8, and the height 1 to 30000, with exactly
        // one luminance byte per pixel.
        if (width < 1 || width > 576 || width % 8 != 0 || height < 1 || height > 30000 || luminance.Length != width * height) throw new ArgumentException("Invalid receipt raster dimensions.");
        yield return [0x1B, (byte)'@', 0x1B, (byte)'a', 0]; var rowBytes = width / 8;
        // Rows are sent in bands of at most 128; for example, a height of 300 gives bands of 128,
        // 128 and 44.
        for (int top = 0; top < height; top += 128)
        {
            var rows = Math.Min(128, height - top); var chunk = new byte[8 + rowBytes * rows];
            chunk[0] = 0x1D; chunk[1] = (byte)'v'; chunk[2] = (byte)'0'; chunk[3] = 0;
            // The GS v 0 header stores bytes per row and row count low byte first; a width of 576
            // gives 72 bytes, written as 72, 0.
            chunk[4] = (byte)rowBytes; chunk[5] = (byte)(rowBytes >> 8); chunk[6] = (byte)rows; chunk[7] = (byte)(rows >> 8);
            // A pixel darker than 160 sets its bit, with the leftmost pixel in the high bit. For
            // example, x = 9 sets mask 0x40 in byte 1 of its row. All other bits stay zero from
            // the new array.
            for (int y = 0; y < rows; y++) for (int x = 0; x < width; x++) if (luminance[(top + y) * width + x] < 160) chunk[8 + y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
            yield return chunk;
        }
        yield return [0x1B, (byte)'d', 4]; // feed after raster
    }
}
