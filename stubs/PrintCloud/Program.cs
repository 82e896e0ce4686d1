// Stand-in for the Ralvirix Print service, written from the agent's calls: it pairs one code,
// hands out the jobs found as DIR/*.json (DIR from --Jobs) and prints every status report. It is
// not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string jobs = Path.GetFullPath(app.Configuration["Jobs"] ?? "jobs");
string pairingCode = app.Configuration["PairingCode"] ?? "";
var tokens = new ConcurrentDictionary<string, bool>();
// Job id to the lease token of its current claim; a job on lease is not offered again.
var leases = new ConcurrentDictionary<string, string>();
Directory.CreateDirectory(jobs);

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
static JsonObject ReadJob(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

app.Use(async (context, next) =>
{
    // Every call but pairing needs a token issued here, e.g. "Authorization: Bearer 3F2A...".
    var header = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path != "/api/v1/agent/pair.php"
        && !(header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header[7..])))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapPost("/api/v1/agent/pair.php", (JsonObject body) =>
{
    // Console pairing sends pairing_code, the agent's first start pairingCode.
    var code = (string?)(body["pairing_code"] ?? body["pairingCode"]);
    if (pairingCode.Length == 0 || code != pairingCode) return Results.NotFound();
    var token = NewToken();
    tokens[token] = true;
    return Results.Json(new JsonObject { ["device_token"] = token });
});

app.MapPost("/api/v1/agent/printers.php", (JsonObject body) =>
{
    var names = body["printers"]!.AsArray().Select(printer => (string?)printer!["name"]);
    Console.WriteLine("Printers: " + string.Join(", ", names));
});

app.MapPost("/api/v1/agent/claim.php", (JsonObject body, HttpRequest request) =>
{
    int limit = (int?)body["limit"] ?? 1;
    var claimed = new JsonArray();
    foreach (var path in Directory.GetFiles(jobs, "*.json").Order(StringComparer.Ordinal))
    {
        if (claimed.Count >= limit) break;
        var id = Path.GetFileNameWithoutExtension(path);
        var lease = NewToken();
        if (!leases.TryAdd(id, lease)) continue;
        var job = ReadJob(path);
        job.Remove("file");
        job["id"] = id;
        job["lease_token"] = lease;
        job["content_url"] = $"{request.Scheme}://{request.Host}/content/{Uri.EscapeDataString(id)}";
        claimed.Add(job);
    }
    return Results.Json(new JsonObject { ["jobs"] = claimed });
});

app.MapGet("/content/{id}", (string id, HttpRequest request) =>
{
    if (!leases.TryGetValue(id, out var lease) || request.Headers["X-Lease-Token"] != lease) return Results.StatusCode(403);
    var file = (string)ReadJob(Path.Combine(jobs, id + ".json"))["file"]!;
    return Results.Bytes(File.ReadAllBytes(Path.Combine(jobs, file)));
});

app.MapPost("/api/v1/agent/status.php", (JsonObject body) =>
{
    var id = (string)body["id"]!;
    var status = (string?)body["status"];
    if (!leases.TryGetValue(id, out var lease) || (string?)body["leaseToken"] != lease) return Results.StatusCode(409);
    Console.WriteLine($"Job {id}: {status}; {body["message"]}; printer {body["printerName"]}; spool {body["spoolJobId"]} {body["spoolState"]}");
    // A finished job moves to DIR/done; moving it back offers it again.
    if (status is "completed" or "failed")
    {
        Directory.CreateDirectory(Path.Combine(jobs, "done"));
        File.Move(Path.Combine(jobs, id + ".json"), Path.Combine(jobs, "done", id + ".json"), overwrite: true);
        leases.TryRemove(id, out _);
    }
    return Results.Ok();
});

app.Run();
