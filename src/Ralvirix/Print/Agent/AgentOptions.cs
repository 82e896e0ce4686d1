/*
 * Pairs the computer with the print service from the command line, runs external print tools under
 * a time and output limit, and turns receipt PDFs into ESC/POS bytes. ConsolePairing normalizes a
 * pairing code, posts it over HTTPS and stores the returned device token. CupsProcess starts a
 * named tool, drains its output and error streams together, and kills it on failure or timeout.
 * CupsReceiptRenderer works through an injected run delegate: on macOS it calls a bundled
 * renderer, elsewhere it uses pdfinfo to check pages and pdftoppm to rasterize them. It then reads
 * the page-*.pgm files in name order, validates each with ReadPgm, and appends ReceiptRaster
 * output under a 10,000,000-byte cap.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvirix.Print.Agent;

public sealed class AgentOptions
{
    public string ServiceUrl { get; set; } = "https://print.ralvirix.example";
    public string PairingCode { get; set; } = "";
    public int PollSeconds { get; set; } = 3;
    public string[] EscPosPrinters { get; set; } = [];
}

public static class ConsolePairing
{
    public static async Task<int> RunAsync(string[] args)
    {
        string code = ValueAfter(args, "--code")
            ?? Environment.GetEnvironmentVariable("RALVIRIX_PAIRING_CODE")
            ?? "";
        string serviceUrl = ValueAfter(args, "--service-url") ?? "https://print.ralvirix.example";
        // Drops every non-alphanumeric character and upper-cases the rest, so "abcde-12345"
        // becomes "ABCDE12345". An empty or missing code fails the length check below.
        code = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (code.Length != 10)
        {
            Console.Error.WriteLine(
                "Use: Ralvirix.Print.Agent --pair --code ABCDE12345 [--service-url https://print.ralvirix.example]");
            // Exit code 2 marks a usage error, 1 a failed request and 0 success.
            return 2;
        }
        if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            Console.Error.WriteLine("The service URL must be a valid HTTPS address.");
            return 2;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await http.PostAsJsonAsync(
                $"{serviceUrl.TrimEnd('/')}/api/v1/agent/pair.php",
                new
                {
                    pairing_code = code,
                    version = AgentVersion.Current
                });
            if (!response.IsSuccessStatusCode)
            {
                Console.Error.WriteLine(response.StatusCode == HttpStatusCode.NotFound
                    ? "The pairing code is invalid or expired."
                    : "Ralvirix Print rejected the pairing request.");
                return 1;
            }

            var result = await response.Content.ReadFromJsonAsync<PairResponse>()
                ?? throw new InvalidOperationException("The pairing response was empty.");
            // The device token is stored only after a successful status and a non-null response
            // body.
            new DeviceCredentialStore().Save(result.DeviceToken);
            Console.WriteLine("This computer is connected to Ralvirix Print.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Pairing failed: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Matches the option name case-insensitively and returns the argument that follows it. It
    /// returns null when the option is absent or is the last argument, so the caller's fallback
    /// applies.
    /// </summary>
    private static string? ValueAfter(string[] args, string option)
    {
        int index = Array.FindIndex(
            args,
            value => string.Equals(value, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

internal static class CupsProcess
{
    internal static async Task<string> RunAsync(string name, string[] args, CancellationToken token)
    {
        // The bundled renderer is resolved next to the agent binary, and every other tool from
        // /usr/bin first, then /usr/local/bin.
        string? executable = name == "ralvirix-receipt-render"
            ? Path.Combine(AppContext.BaseDirectory, name)
            : new[] { "/usr/bin/" + name, "/usr/local/bin/" + name }.FirstOrDefault(File.Exists);
        if (executable == null || !File.Exists(executable))
        {
            throw new InvalidOperationException(
                $"Print command '{name}' is missing. Update the agent and install cups-client and poppler-utils on Linux.");
        }
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The C locale stops the tools' text output from following the user's language or number
        // format.
        info.Environment["LC_ALL"] = "C";
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        // The two-minute deadline is linked to the caller's token, so either one cancels the reads
        // and the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        using Process process = Process.Start(info)
            ?? throw new InvalidOperationException("Could not start print command.");
        try
        {
            // Both streams are read at the same time, so a tool that fills its error pipe cannot
            // block while only standard output is being drained.
            Task<string> output = ReadBoundedAsync(process.StandardOutput, deadline.Token);
            Task<string> error = ReadBoundedAsync(process.StandardError, deadline.Token);
            Task<string[]> reads = Task.WhenAll(output, error);
            Task wait = process.WaitForExitAsync(deadline.Token);
            // Awaiting whichever task finishes first surfaces a read failure, such as the output
            // limit, without waiting for the process to exit. The following WhenAll then makes
            // sure both tasks have completed.
            await await Task.WhenAny(reads, wait);
            await Task.WhenAll(reads, wait);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Print command '{name}' failed (exit {process.ExitCode}).");
            return await output;
        }
        catch
        {
            // On any failure, including a deadline timeout, the whole process tree is killed
            // before the exception is rethrown. Errors while killing are ignored so they cannot
            // hide the original exception.
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { }
            throw;
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        var result = new StringBuilder();
        char[] buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            // The limit counts characters, not bytes: 262,144 characters per stream, checked
            // before each append.
            if (result.Length + count > 262_144)
                throw new InvalidOperationException("Print command output exceeded limit.");
            result.Append(buffer, 0, count);
        }
        return result.ToString();
    }
}

internal sealed class CupsReceiptRenderer
{
    private readonly Func<string, string[], CancellationToken, Task<string>> run;
    private readonly bool macOS;

    public CupsReceiptRenderer(
        Func<string, string[], CancellationToken, Task<string>> run,
        bool macOS)
    {
        this.run = run;
        this.macOS = macOS;
    }

    internal async Task<byte[]> RenderAsync(
        string pdfPath, string directory, CancellationToken token)
    {
        if (macOS)
        {
            // The bundled renderer is expected to leave page-*.pgm files in the directory, which
            // are read below.
            await run("ralvirix-receipt-render", [pdfPath, directory], token);
        }
        else
        {
            string info = await run("pdfinfo", ["-f", "1", "-l", "100", "-box", pdfPath], token);
            var pageCount = Regex.Match(info, @"(?m)^Pages:\s+(\d+)\s*$");
            // Rejects output with no parsable page count and documents outside 1 to 100 pages.
            // This matches the -f 1 -l 100 range requested from pdfinfo.
            if (!pageCount.Success || !int.TryParse(pageCount.Groups[1].Value, out int pages) || pages is < 1 or > 100)
            {
                throw new InvalidOperationException("Receipt PDF must have 1 to 100 pages.");
            }
            var sizes = Regex.Matches(
                info, @"(?m)^Page\s+(\d+)\s+size:\s+([0-9.]+)\s+x\s+([0-9.]+)\s+pts");
            var rotations = Regex.Matches(
                info, @"(?m)^Page\s+(\d+)\s+rot:\s+(-?\d+)");
            // Each page must have exactly one size line and one rotation line. The lists are then
            // indexed in step with the page number.
            if (sizes.Count != pages || rotations.Count != pages)
            {
                throw new InvalidOperationException("Could not validate every receipt PDF page.");
            }
            var widths = new int[pages];
            long pendingBytes = 0;
            for (int i = 0; i < pages; i++)
            {
                double pageWidth = double.Parse(sizes[i].Groups[2].Value,
                    CultureInfo.InvariantCulture);
                double pageHeight = double.Parse(sizes[i].Groups[3].Value,
                    CultureInfo.InvariantCulture);
                int rotation = int.Parse(rotations[i].Groups[2].Value,
                    CultureInfo.InvariantCulture);
                if (rotation % 90 != 0) throw new InvalidOperationException("Invalid PDF rotation.");
                // A rotation of 90, 270 or -90 gives 90 here, because -90 % 180 is -90 and Abs
                // removes the sign. The width and height are then swapped so the page is measured
                // as it will print.
                if (Math.Abs(rotation % 180) == 90)
                {
                    (pageWidth, pageHeight) = (pageHeight, pageWidth);
                }
                widths[i] = ReceiptWidth(pageWidth, pageHeight);
                // Estimates the encoded size before any rasterizing. For example, width 576 and
                // height 1,000 give 72 × 1,000 + 8 × 8 + 8 = 72,072 bytes.
                long height = (long)Math.Ceiling(pageHeight * widths[i] / pageWidth);
                pendingBytes += widths[i] / 8 * height + ((height + 127) / 128) * 8 + 8;
                if (pendingBytes > 10_000_000)
                    throw new InvalidOperationException("ESC/POS receipt exceeds size limit.");
            }
            for (int i = 0; i < pages; i++)
            {
                // The zero-padded names page-0001 and onward make the ordinal sort below follow
                // page order. A scale-to-y of -1 keeps the aspect ratio at the chosen width.
                await run("pdftoppm", ["-f", (i + 1).ToString(
                        CultureInfo.InvariantCulture),
                    "-l", (i + 1).ToString(CultureInfo.InvariantCulture),
                    "-singlefile", "-gray", "-scale-dimension-before-rotation",
                    "-scale-to-x", widths[i].ToString(CultureInfo.InvariantCulture),
                    "-scale-to-y", "-1", pdfPath, Path.Combine(directory, $"page-{i + 1:D4}")], token);
            }
        }
        string[] files = Directory.GetFiles(directory, "page-*.pgm")
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (files.Length is < 1 or > 100)
            throw new InvalidOperationException("Receipt renderer returned no valid pages.");
        using var result = new MemoryStream();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            // The file may be at most 576 × 30,000 pixel bytes plus 100 bytes for the header, and
            // is checked before it is read into memory.
            if (new FileInfo(file).Length > 576 * 30_000 + 100)
                throw new InvalidOperationException("Receipt image exceeds size limit.");
            byte[] rendered = await File.ReadAllBytesAsync(file, token);
            var image = ReadPgm(rendered);
            foreach (byte[] chunk in ReceiptRaster.Encode(image.Pixels, image.Width, image.Height))
            {
                // The 10,000,000-byte cap is checked again on the actual encoded chunks, not only
                // on the earlier estimate.
                if (result.Length + chunk.Length > 10_000_000)
                    throw new InvalidOperationException("ESC/POS receipt exceeds size limit.");
                result.Write(chunk);
            }
            // Each page file is deleted once it is encoded. A failure partway through leaves the
            // remaining files in place.
            File.Delete(file);
        }
        return result.ToArray();
    }

    /// <summary>
    /// The page width in points must be at most 100 mm, that is 100 / 25.4 × 72 ≈ 283.46 pt. Pages
    /// up to 60 mm (≈ 170.08 pt) map to 384 dots and wider pages to 576. For example, a 164.4 × 500
    /// pt page gives 384 dots and a scaled height of ceil(500 × 384 / 164.4) = 1,168 rows, within
    /// the 30,000-row limit.
    /// </summary>
    internal static int ReceiptWidth(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0 || width > 100 / 25.4 * 72)
        {
            throw new InvalidOperationException("ESC/POS requires a receipt PDF up to 100 mm wide.");
        }
        int outputWidth = width <= 60 / 25.4 * 72 ? 384 : 576;
        if (Math.Ceiling(height * outputWidth / width) > 30_000)
            throw new InvalidOperationException("Receipt page exceeds height limit.");
        return outputWidth;
    }

    internal static (byte[] Pixels, int Width, int Height) ReadPgm(byte[] data)
    {
        int offset = 0;
        // Skips whitespace and #-comments up to their newline, then returns the run of bytes up to
        // the next whitespace. At the end of the data it returns an empty string, which fails the
        // checks below.
        string token()
        {
            while (offset < data.Length)
            {
                if (data[offset] == '#')
                {
                    while (offset < data.Length && data[offset] != '\n') offset++;
                }
                else if (Array.IndexOf(new byte[] { 9, 10, 13, 32 }, data[offset]) >= 0)
                {
                    offset++;
                }
                else break;
            }
            int start = offset;
            while (offset < data.Length && Array.IndexOf(new byte[] { 9, 10, 13, 32 }, data[offset]) < 0)
                offset++;
            return Encoding.ASCII.GetString(data, start, offset - start);
        }
        if (token() != "P5" || !int.TryParse(token(), out int width)
            || !int.TryParse(token(), out int height) || token() != "255")
        {
            throw new InvalidOperationException("Invalid receipt grayscale image.");
        }
        // Only 384 or 576 columns and 1 to 30,000 rows are accepted, and the header must be
        // followed by a whitespace byte.
        if (width is not (384 or 576) || height is < 1 or > 30_000
            || offset >= data.Length || Array.IndexOf(new byte[] { 9, 10, 13, 32 }, data[offset]) < 0)
        {
            throw new InvalidOperationException("Invalid receipt grayscale image.");
        }
        // Consumes the single separator after the maximum value, counting CR LF as one, so the
        // first pixel byte is not skipped or misread.
        if (data[offset++] == '\r' && offset < data.Length && data[offset] == '\n') offset++;
        // The pixel data must be exactly width × height bytes, for example 576 × 1,000 = 576,000.
        // Extra bytes are rejected as well as missing ones.
        if (data.Length - offset != checked(width * height))
            throw new InvalidOperationException("Truncated receipt image.");
        return (data[offset..], width, height);
    }
}
