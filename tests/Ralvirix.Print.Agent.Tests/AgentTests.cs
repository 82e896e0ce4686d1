/*
 * Runs the agent end to end against FakeService and FakeCups: each test queues jobs with their
 * content, lets Agent.RunAsync work until every job is reported completed or failed (or 30 seconds
 * pass), then checks the recorded service calls, status reports and lp invocations. The pairing
 * tests use the machine's real token file, so the one that pairs saves the token first and puts it
 * back in its finally block.
 */
using System.Text;
using Xunit;

namespace Ralvirix.Print.Agent.Tests;

/// <summary>
/// One test a job, through PrintWorker, PrintCloudClient, CupsPrinter, JobJournal and
/// DeviceCredentialStore as the host joins them.
/// </summary>
public sealed class AgentTests
{
    /// <summary>
    /// Null means no token file, which tells "no token" apart from an empty one when the token is
    /// restored.
    /// </summary>
    private static string? StoredToken() => File.Exists(DeviceCredentialStore.TokenPath) ? File.ReadAllText(DeviceCredentialStore.TokenPath) : null;

    [Fact]
    public async Task ConsolePairingRefusesABadCodeAndPlainHttpAndStoresNothing()
    {
        var before = StoredToken();

        // The first call sends a malformed code over https and the second sends a code over plain
        // http; both must exit with 2.
        Assert.Equal(2, await ConsolePairing.RunAsync(["--pair", "--code", "ABCDE-1234", "--service-url", "https://print.test"]));
        Assert.Equal(2, await ConsolePairing.RunAsync(["--pair", "--code", "abcde-12345", "--service-url", "http://print.test"]));

        // Comparing with the earlier read covers both cases: neither refusal may create, change or
        // delete the token file.
        Assert.Equal(before, StoredToken());
    }

    [Fact]
    public async Task AgentPairsReportsPrintersAndPrintsAClaimedJob()
    {
        // The test pairs afresh, then puts back whatever token this machine had.
        var saved = StoredToken();
        Directory.CreateDirectory(DeviceCredentialStore.StateDirectory);
        File.Delete(DeviceCredentialStore.TokenPath);
        try
        {
            // Two copies should reach lp as "-n 2".
            var job = Agent.Job(copies: 2);
            var service = new FakeService((job, "Hello"));
            var cups = new FakeCups();

            await Agent.RunAsync(service, cups);

            var pair = service.Calls.First().Body;
            // Agent.RunAsync configures PairingCode "ABCDE12345", and it is sent unchanged as
            // pairingCode.
            Assert.Equal("ABCDE12345", pair.GetProperty("pairingCode").GetString());
            // The token is the one FakeService's pair reply hands out.
            Assert.Equal("device-token-0123456789abcdef", new DeviceCredentialStore().Read());
            var printers = service.Calls.First(call => call.Path == "/api/v1/agent/printers.php").Body.GetProperty("printers");
            // The names come from the two printers in FakeCups' lpstat output.
            Assert.Equal(["Front", "Receipt"], printers.EnumerateArray().Select(printer => printer.GetProperty("name").GetString()));
            // The content download must carry the job's lease token in X-Lease-Token.
            Assert.Equal("lease-" + job.Id, service.Calls.Single(call => call.Path.StartsWith("/content/")).Lease);
            var lp = Assert.Single(cups.Lp);
            // The first six arguments are destination, copy count and title, in that order.
            Assert.Equal(["-d", "Front", "-n", "2", "-t", "Title"], lp.Args[..6]);
            Assert.Equal("Hello", Encoding.UTF8.GetString(lp.File));
            Assert.Equal(["printing", "completed"], service.Reports.Select(report => report.GetProperty("status").GetString()));
            // The spool id is taken from lp's "request id is Front-42 (1 file(s))" line.
            Assert.Equal("Front-42", service.Reports[1].GetProperty("spoolJobId").GetString());
            Assert.Equal("accepted_by_cups", service.Reports[1].GetProperty("spoolState").GetString());
        }
        finally
        {
            if (saved is null) File.Delete(DeviceCredentialStore.TokenPath);
            else File.WriteAllText(DeviceCredentialStore.TokenPath, saved);
        }
    }

    [Fact]
    public async Task AJobClaimedAgainIsRecoveredFromTheJournalWithoutPrinting()
    {
        var job = Agent.Job();
        // The same job is claimed twice, so the second claim finds it already recorded as
        // completed in the journal.
        var service = new FakeService((job, "Once"), (job, "Once"));
        var cups = new FakeCups();

        await Agent.RunAsync(service, cups);

        Assert.Single(cups.Lp);
        Assert.Equal("Recovered from local completion journal", service.Reports[^1].GetProperty("message").GetString());
        Assert.Equal("completed", service.Reports[^1].GetProperty("status").GetString());
    }

    [Fact]
    public async Task AJobForAnUnknownPrinterFailsAndTheNextJobStillPrints()
    {
        var service = new FakeService((Agent.Job(printer: "Nowhere"), "Lost"), (Agent.Job(), "Found"));
        var cups = new FakeCups();

        await Agent.RunAsync(service, cups);

        var failed = service.Reports.Single(report => report.GetProperty("status").GetString() == "failed");
        // "Nowhere" is not among the printers lpstat lists, and the failure does not stop the next
        // job.
        Assert.Equal("Printer 'Nowhere' is unavailable.", failed.GetProperty("message").GetString());
        Assert.Equal("completed", service.Reports[^1].GetProperty("status").GetString());
        Assert.Equal("Found", Encoding.UTF8.GetString(Assert.Single(cups.Lp).File));
    }

    [Fact]
    public async Task ReceiptJsonIsRenderedAsTextAndZplIsSentRaw()
    {
        var receipt = """{"heading":"Cafe","lines":["1 x Coffee","1 x Cake"],"footer":"Thanks"}""";
        var service = new FakeService(
            (Agent.Job(contentType: "application/vnd.ralvirix.receipt+json"), receipt),
            (Agent.Job(contentType: "application/vnd.ralvirix.zpl"), "^XA^FDHi^FS^XZ"));
        var cups = new FakeCups();

        await Agent.RunAsync(service, cups);

        var lp = cups.Lp.ToArray();
        // The receipt JSON becomes the heading, a 42-character rule of '=', one line per item, a
        // 42-character rule of '-' and the footer, each ending in a newline.
        var rendered = $"Cafe\n{new string('=', 42)}\n1 x Coffee\n1 x Cake\n{new string('-', 42)}\nThanks\n";
        Assert.Equal(rendered, Encoding.UTF8.GetString(lp[0].File));
        Assert.DoesNotContain("raw", lp[0].Args);
        // ZPL gets "-o raw" straight after the six fixed arguments, so lp passes it to the printer
        // unchanged.
        Assert.Equal(["-o", "raw"], lp[1].Args[6..8]);
        Assert.Equal("^XA^FDHi^FS^XZ", Encoding.UTF8.GetString(lp[1].File));
    }

    [Fact]
    public async Task AnEscPosPdfJobIsRasterisedAndSentRaw()
    {
        var service = new FakeService((Agent.Job(printer: "Receipt", contentType: "application/pdf", mode: "escpos"), "%PDF-1.4"));
        var cups = new FakeCups();

        await Agent.RunAsync(service, cups);

        // After the first call, the printer list, the PDF page size, rasterising and printing run
        // in that order.
        Assert.Equal(["lpstat", "pdfinfo", "pdftoppm", "lp"], cups.Calls.Select(call => call.Name).Skip(1));
        var lp = Assert.Single(cups.Lp);
        Assert.Equal(["-o", "raw"], lp.Args[6..8]);
        Assert.Equal([0x1B, (byte)'@'], lp.File[..2]);
        // "1D7630" is GS v 0 in hex; the fake's 300-row page is sent as three bands, 128, 128 and
        // 44 rows.
        Assert.Equal(3, Convert.ToHexString(lp.File).Split("1D7630").Length - 1);
    }
}
