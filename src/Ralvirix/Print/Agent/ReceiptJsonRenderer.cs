/*
 * Renders a JSON receipt as plain text: an optional heading under a rule of 42 '=' characters,
 * then each entry of lines, then an optional footer above a rule of 42 '-' characters.
 */
using System.Text;
using System.Text.Json;

namespace Ralvirix.Print.Agent;

public static class ReceiptJsonRenderer
{
    public static string Render(byte[] content)
    {
        using var document = JsonDocument.Parse(content);
        var root = document.RootElement;
        var text = new StringBuilder();
        if (root.TryGetProperty("heading", out var heading)) text.AppendLine(heading.GetString()).AppendLine(new string('=', 42));
        // A missing lines property, or one that is not an array, is skipped.
        if (root.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array) foreach (var line in lines.EnumerateArray()) text.AppendLine(line.GetString());
        if (root.TryGetProperty("footer", out var footer)) text.AppendLine(new string('-', 42)).AppendLine(footer.GetString());
        return text.ToString();
    }
}
