/*
 * Sends print jobs to CUPS with `lp`, after confirming that the target printer appears in the
 * output of `lpstat -p`. The content goes into a fresh temporary directory as PDF, ZPL or UTF-8
 * text, and receipt JSON is rendered to text first. When ReceiptRaster enables ESC/POS for the
 * job, the PDF is converted to ESC/POS bytes by CupsReceiptRenderer and submitted raw. The
 * injected run delegate executes every command-line tool and returns its output. The result
 * reports only that CUPS accepted the request.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ralvirix.Print.Agent;

public sealed class CupsPrinter : IPrinter
{
    /// <summary>
    /// Takes a command name, its arguments and a token, and returns the command's output;
    /// CupsReceiptRenderer reuses it.
    /// </summary>
    private readonly Func<string, string[], CancellationToken, Task<string>> run;
    /// <summary>
    /// Used only by CupsReceiptRenderer; ListPrintersAsync checks the operating system directly
    /// instead.
    /// </summary>
    private readonly bool macOS;
    private readonly ILogger<CupsPrinter> logger;
    /// <summary>
    /// May be null; it is handed to ReceiptRaster.IsEnabled together with the job's printer and
    /// mode.
    /// </summary>
    private readonly string[]? escPosPrinters;

    public CupsPrinter(ILogger<CupsPrinter> logger, IOptions<AgentOptions> options)
        : this(CupsProcess.RunAsync, OperatingSystem.IsMacOS(), logger, options.Value.EscPosPrinters)
    {
    }

    internal CupsPrinter(
        Func<string, string[], CancellationToken, Task<string>> run,
        bool macOS,
        ILogger<CupsPrinter> logger,
        string[]? escPosPrinters = null)
    {
        this.run = run;
        this.macOS = macOS;
        this.logger = logger;
        this.escPosPrinters = escPosPrinters;
    }

    public IEnumerable<string> InstalledPrinters()
    {
        // Blocks until the listing finishes and cannot be cancelled.
        return ListPrintersAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    private async Task<string[]> ListPrintersAsync(CancellationToken token)
    {
        // PrintAsync also lists printers, so printing on other platforms fails here before any
        // file is written.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException(
                "The CUPS printer is only available on macOS and Linux.");
        }

        var output = await run("lpstat", ["-p"], token);
        // A line such as "printer Office_Laser is idle." yields "Office_Laser": the 8-character
        // prefix is dropped and the first space-separated word is kept.
        return output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("printer ", StringComparison.Ordinal))
            .Select(line => line.Substring(8).Split(' ', 2)[0])
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<PrintResult> PrintAsync(PrintJob job, byte[] content, CancellationToken cancellationToken)
    {
        // Both ESC/POS checks run before lpstat, so an invalid receipt job fails without calling
        // any tool.
        var escpos = ReceiptRaster.IsEnabled(job.PrinterName, escPosPrinters, job.PrintMode);
        if (escpos && job.ContentType != "application/pdf")
        {
            throw new InvalidOperationException("ESC/POS mode requires PDF receipts.");
        }

        if (escpos && (job.Copies < 1 || job.Copies > 10))
        {
            throw new InvalidOperationException("Invalid receipt copy count.");
        }

        var printers = await ListPrintersAsync(cancellationToken);
        // The match is ordinal, so the case must match exactly.
        if (!printers.Contains(job.PrinterName, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"Printer '{job.PrinterName}' is unavailable.");
        }

        var isPdf = job.ContentType == "application/pdf";
        var isZpl = job.ContentType == "application/vnd.ralvirix.zpl";
        // Every job gets its own directory, so the fixed file names job.* and receipt.escpos
        // cannot collide between jobs.
        var directory = Directory.CreateTempSubdirectory("ralvirix-print-").FullName;
        // Any other type, receipt JSON included, is written as .txt.
        var extension = isPdf ? "pdf" : isZpl ? "zpl" : "txt";
        var temp = Path.Combine(directory, "job." + extension);
        try
        {
            if (isPdf)
            {
                await File.WriteAllBytesAsync(temp, content, cancellationToken);
            }
            else
            {
                var text = job.ContentType == "application/vnd.ralvirix.receipt+json"
                    ? ReceiptJsonRenderer.Render(content)
                    : Encoding.UTF8.GetString(content);

                // UTF8Encoding(false) writes no byte-order mark, so the file starts with the text
                // itself.
                await File.WriteAllTextAsync(temp, text, new UTF8Encoding(false), cancellationToken);
            }
            if (escpos)
            {
                // This is reached only for PDF content; temp is then pointed at the ESC/POS file,
                // so lp sends that file instead of the PDF.
                var escposBytes = await new CupsReceiptRenderer(run, macOS).RenderAsync(temp, directory, cancellationToken);
                temp = Path.Combine(directory, "receipt.escpos");
                await File.WriteAllBytesAsync(temp, escposBytes, cancellationToken);
            }

            var arguments = new List<string>
            {
                "-d", job.PrinterName,
                "-n", Math.Clamp(job.Copies, 1, 20).ToString(CultureInfo.InvariantCulture),
                "-t", string.IsNullOrWhiteSpace(job.Title)
                    ? "Ralvirix Print"
                    : job.Title
            };

            if (isZpl || escpos)
            {
                // The raw option makes CUPS pass the file to the printer without filtering, which
                // ZPL and ESC/POS bytes need.
                arguments.AddRange(["-o", "raw"]);
            }

            arguments.Add(temp);

            logger.LogInformation("Job {JobId}: submitting {PrintMode} to CUPS printer {Printer}, {Copies} copies", job.Id, escpos ? "escpos" : "driver", job.PrinterName, job.Copies);
            var output = await run("lp", arguments.ToArray(), cancellationToken);
            // From the output "request id is Office-42 (1 file(s))", the token "Office-42" is
            // picked because its last hyphen part is all digits; the result is "" if no token
            // matches.
            var spoolJobId = output.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(part => part.Contains('-')
                    && part.Split('-', StringSplitOptions.None).LastOrDefault()?.TrimEnd('.').All(char.IsDigit) == true) ?? "";
            logger.LogInformation("Job {JobId}: CUPS accepted request {RequestId}; paper output unconfirmed", job.Id, spoolJobId.TrimEnd('.'));
            return new PrintResult(job.PrinterName, spoolJobId.TrimEnd('.'), "accepted_by_cups");
        }
        finally
        {
            // Cleanup errors are swallowed, so they cannot replace the returned result or an
            // exception from printing.
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch
            {
            }
        }
    }
}
