/*
 * Keeps the device token as a single trimmed text file under a state directory chosen per
 * platform, which JobJournal also uses.
 */
namespace Ralvirix.Print.Agent;

public sealed class DeviceCredentialStore
{
    /// <summary>
    /// Fixed paths apply on macOS and Linux; other systems use the common application data folder.
    /// </summary>
    public static string StateDirectory =>
        OperatingSystem.IsMacOS()
            ? "/Library/Application Support/Ralvirix/PrintAgent"
            : OperatingSystem.IsLinux()
                ? "/var/lib/ralvirix-print-agent"
                : Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    "Ralvirix",
                    "PrintAgent");

    public static string TokenPath => Path.Combine(StateDirectory, "device.token");

    public bool Exists() => File.Exists(TokenPath);

    public string Read()
    {
        var token = File.ReadAllText(TokenPath).Trim();
        // After trimming, only tokens longer than 20 characters are accepted.
        if (token.Length <= 20)
        {
            throw new InvalidOperationException(
                "The saved device token is invalid.");
        }

        return token;
    }

    public void Save(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length <= 20)
        {
            throw new ArgumentException(
                "The device token is invalid.",
                nameof(token));
        }

        Directory.CreateDirectory(StateDirectory);
        var temporaryPath = TokenPath + ".new";
        // The token is written beside the final path and then moved over it, replacing any earlier
        // token.
        File.WriteAllText(temporaryPath, token.Trim());
        File.Move(temporaryPath, TokenPath, overwrite: true);
    }
}
