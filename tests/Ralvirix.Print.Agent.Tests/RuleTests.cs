/*
 * Calls the receipt renderer, the raster encoder, CupsPrinter and DeviceCredentialStore directly,
 * without the worker or the fake service. The printer tests use FakeCups only to record what lp
 * was handed and to check which commands ran.
 */
using System.Text;
using Xunit;

namespace Ralvirix.Print.Agent.Tests;

/// <summary>
/// The rules the jobs rest on: receipt sizing, PGM reading, ESC/POS encoding, the ESC/POS choice
/// and its refusals, lp's spool id and the device token's length.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void ReceiptWidthPicks384Or576DotsAndRefusesWideOrLongPages()
    {
        // 164.4 pt is 58 mm paper and maps to 384 dots, 226.8 pt is 80 mm and maps to 576; a 100
        // mm page (283.5 pt) is too wide, and 11,813 pt is too long.
        Assert.Equal(384, CupsReceiptRenderer.ReceiptWidth(164.4, 500));
        Assert.Equal(576, CupsReceiptRenderer.ReceiptWidth(226.8, 600));
        Assert.Throws<InvalidOperationException>(() => CupsReceiptRenderer.ReceiptWidth(283.5, 600));
        Assert.Throws<InvalidOperationException>(() => CupsReceiptRenderer.ReceiptWidth(226.8, 11_813));
    }

    [Fact]
    public void ReadPgmTakesOnlyBinary8BitReceiptWidthsOfExactLength()
    {
        // A PGM header followed by the given number of zero (black) pixel bytes.
        static byte[] Pgm(string header, int pixels) => [.. Encoding.ASCII.GetBytes(header), .. new byte[pixels]];

        // A comment line and a CRLF after the maximum value are accepted; 384 × 2 rows is 768
        // pixel bytes.
        var (pixels, width, height) = CupsReceiptRenderer.ReadPgm(Pgm("P5\n# comment\n384 2\n255\r\n", 768));
        Assert.Equal((768, 384, 2), (pixels.Length, width, height));
        // Refused in turn: ASCII P2, a 400-dot width, a 16-bit maximum of 65535, and pixel data
        // one byte short.
        foreach (var image in new[] { Pgm("P2\n384 2\n255\n", 768), Pgm("P5\n400 2\n255\n", 800), Pgm("P5\n384 2\n65535\n", 768), Pgm("P5\n384 2\n255\n", 767) })
            Assert.Throws<InvalidOperationException>(() => CupsReceiptRenderer.ReadPgm(image));
    }

    [Fact]
    public void EncodeSendsBandsOf128RowsMostSignificantBitFirst()
    {
        var luminance = Enumerable.Repeat((byte)255, 16 * 300).ToArray();
        // At 16 dots a row is two bytes; pixel 10 is row 0, byte 1, third bit from the top, so it
        // becomes 0x20.
        luminance[10] = 0;

        var chunks = ReceiptRaster.Encode(luminance, 16, 300).ToArray();

        // ESC @ resets the printer and ESC a 0 aligns left before any band.
        Assert.Equal([0x1B, (byte)'@', 0x1B, (byte)'a', 0], chunks[0]);
        // Bytes 6 and 7 hold each band's height, low byte first: 300 rows split as 128, 128 and
        // 44.
        Assert.Equal([128, 128, 44], chunks[1..^1].Select(chunk => chunk[6] | chunk[7] << 8));
        // GS v 0 in normal mode, two bytes wide.
        Assert.Equal([0x1D, (byte)'v', (byte)'0', 0, 2, 0], chunks[1][..6]);
        // Byte 9 is the second data byte of row 0, after the eight-byte band header.
        Assert.Equal(0x20, chunks[1][9]);
        // ESC d 4 feeds four lines after the last band.
        Assert.Equal([0x1B, (byte)'d', 4], chunks[^1]);
        // An image 12 dots wide is refused.
        Assert.Throws<ArgumentException>(() => ReceiptRaster.Encode(new byte[12 * 2], 12, 2).ToArray());
    }

    [Fact]
    public void IsEnabledLetsAModeOverrideTheCaseInsensitiveList()
    {
        // An explicit mode wins over the list: "escpos" turns raster on with no list, and "driver"
        // turns it off for a listed printer; without a mode, the list is matched ignoring case,
        // and an unknown mode throws.
        Assert.True(ReceiptRaster.IsEnabled("Front", null, "escpos"));
        Assert.False(ReceiptRaster.IsEnabled("Receipt", ["Receipt"], "driver"));
        Assert.True(ReceiptRaster.IsEnabled("receipt", ["Receipt"]));
        Assert.False(ReceiptRaster.IsEnabled("Receipt", null));
        Assert.Throws<ArgumentException>(() => ReceiptRaster.IsEnabled("Receipt", null, "pcl"));
    }

    [Fact]
    public async Task ConfiguredEscPosPrintersGetRasterWithoutAPrintMode()
    {
        var cups = new FakeCups();
        // "RECEIPT" is configured for raster, so a job to "Receipt" uses it with no mode.
        var printer = cups.Printer("RECEIPT");

        await printer.PrintAsync(Agent.Job(printer: "Receipt", contentType: "application/pdf"), Encoding.ASCII.GetBytes("%PDF-1.4"), CancellationToken.None);
        await printer.PrintAsync(Agent.Job(contentType: "application/pdf"), Encoding.ASCII.GetBytes("%PDF-1.4"), CancellationToken.None);

        var lp = cups.Lp.ToArray();
        Assert.Equal(["-o", "raw"], lp[0].Args[6..8]);
        Assert.Equal([0x1B, (byte)'@'], lp[0].File[..2]);
        // Front is not listed, so its PDF goes to the driver byte for byte.
        Assert.DoesNotContain("raw", lp[1].Args);
        Assert.Equal("%PDF-1.4", Encoding.ASCII.GetString(lp[1].File));
    }

    [Fact]
    public async Task EscPosRefusesNonPdfContentAndCopiesOutsideOneToTenBeforeLookingUpPrinters()
    {
        var cups = new FakeCups();
        var printer = cups.Printer();

        var notPdf = await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrintAsync(Agent.Job(mode: "escpos"), [], CancellationToken.None));
        Assert.Equal("ESC/POS mode requires PDF receipts.", notPdf.Message);
        foreach (var copies in new[] { 0, 11 })
            await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrintAsync(Agent.Job(contentType: "application/pdf", mode: "escpos", copies: copies), [], CancellationToken.None));
        // Both checks fail before any CUPS command runs.
        Assert.Empty(cups.Calls);
    }

    [Fact]
    public async Task SpoolIdIsEmptyWhenLpPrintsNoRequestId()
    {
        var cups = new FakeCups { LpOutput = "lp: job queued\n" };

        var result = await cups.Printer().PrintAsync(Agent.Job(), [], CancellationToken.None);

        // Without a "request id is" line the spool id is empty, but the printer and the accepted
        // state are still reported.
        Assert.Equal(new PrintResult("Front", "", "accepted_by_cups"), result);
    }

    [Fact]
    public void DeviceTokensOfTwentyCharactersOrFewerAreRefused()
    {
        // Twenty characters is still too short.
        Assert.Throws<ArgumentException>(() => new DeviceCredentialStore().Save("01234567890123456789"));
    }
}
