/*
 * Records the ids of finished jobs in an SQLite file in the shared state directory, so a job can
 * be checked before it is printed again. Each method opens and closes its own connection. The
 * constructor must run first, because it creates the directory and the table. The file also
 * declares the JSON shapes for the pairing reply, the claimed job list and each job.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Ralvirix.Print.Agent;

public sealed record PairResponse(
    [property: JsonPropertyName("device_token")]
    string DeviceToken);

public sealed record ClaimedJobs(
    [property: JsonPropertyName("jobs")]
    List<PrintJob> Jobs);

public sealed class JobJournal
{
    private readonly string connectionString;

    /// <summary>
    /// The constructor creates the state directory and the table, so it must succeed before
    /// IsCompleted or MarkCompleted can query.
    /// </summary>
    public JobJournal()
    {
        var directory = DeviceCredentialStore.StateDirectory;
        Directory.CreateDirectory(directory);

        connectionString = "Data Source=" + Path.Combine(directory, "journal.sqlite");
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // SQLite's CURRENT_TIMESTAMP stores UTC text as "YYYY-MM-DD HH:MM:SS".
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS completed_jobs(" +
            "id TEXT PRIMARY KEY, completed_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP)";
        command.ExecuteNonQuery();
    }

    public bool IsCompleted(string id)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM completed_jobs WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        // ExecuteScalar yields null when no row matches, so the result is false for an unknown id.
        return command.ExecuteScalar() is not null;
    }

    public void MarkCompleted(string id)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // A duplicate id is ignored rather than raising an error, and the first completion time is
        // kept.
        command.CommandText =
            "INSERT OR IGNORE INTO completed_jobs(id) VALUES($id)";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

}

/// <summary>
/// CupsPrinter checks Copies as 1 to 10 in ESC/POS mode and otherwise clamps it to 1 to 20;
/// PrintMode is null when absent from the JSON.
/// </summary>
public sealed record PrintJob(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("title")]
    string Title,
    [property: JsonPropertyName("printer_name")]
    string PrinterName,
    [property: JsonPropertyName("content_type")]
    string ContentType,
    [property: JsonPropertyName("copies")]
    int Copies,
    [property: JsonPropertyName("lease_token")]
    string LeaseToken,
    [property: JsonPropertyName("content_url")]
    string ContentUrl,
    [property: JsonPropertyName("print_mode")]
    string? PrintMode = null);
