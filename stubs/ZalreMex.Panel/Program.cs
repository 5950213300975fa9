// Stand-in for the ZalreMex panel server: serves the open check calls of a JSON file to the check
// program, keeps each call's session in memory and computes the verdict of a completed report.
using System.Net;
using System.Text.Json;
using ZalreMex.Check.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
var checksPath = args.LastOrDefault(arg => arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) ?? "checks.json";
var calls = JsonSerializer.Deserialize<List<OpenCall>>(File.ReadAllText(checksPath), jsonOptions) ?? [];
var sessions = new Dictionary<string, PanelSession>();
var tokens = new Dictionary<string, PanelSession>();
var gate = new object();
Console.WriteLine($"Open calls: {calls.Count} from {checksPath}");

app.MapPost("/api/client/claim", async (HttpContext http) =>
{
    var request = await ReadBodyAsync<ClaimRequest>(http.Request);
    if (string.IsNullOrWhiteSpace(request?.ActiveSteamId))
        return Results.BadRequest(new ApiError { Error = "В запросе нет активного Steam-аккаунта." });

    var call = calls.FirstOrDefault(call => call.SteamId == request.ActiveSteamId);
    if (call is null)
        return Results.NotFound(new ApiError { Error = "Для этого Steam-аккаунта нет активного вызова на проверку." });

    var token = Guid.NewGuid().ToString("N");
    PanelSession session;
    lock (gate)
    {
        if (!sessions.TryGetValue(call.Id, out session!))
            sessions[call.Id] = session = new PanelSession(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
        tokens[token] = session;
    }

    var remote = http.Connection.RemoteIpAddress?.MapToIPv4();
    var ipComparison = !IPAddress.TryParse(call.PlayerIp, out var playerIp) ? "unknown"
        : playerIp.MapToIPv4().Equals(remote) ? "match" : "mismatch";
    var steamIds = request.DetectedSteamIds.Append(request.ActiveSteamId).Distinct();

    return Results.Ok(new ClaimResponse
    {
        Token = token,
        Session = new ClientSessionSummary { Id = session.Id, Status = session.Status, ProgressPercent = session.ProgressPercent },
        Check = new PlayerCheckContext
        {
            Id = call.Id,
            SteamId = call.SteamId,
            PlayerName = call.PlayerName,
            Server = call.Server,
            StartedAt = session.StartedAt,
            IpComparison = ipComparison,
            Stats = call.Stats ?? new PlayerStats(),
            RecentKills = call.RecentKills ?? [],
            SteamAccounts = steamIds.Select(steamId =>
            {
                var bans = call.ExternalBans?.GetValueOrDefault(steamId) ?? [];
                return new SteamAccountContext
                {
                    SteamId = steamId,
                    Active = steamId == request.ActiveSteamId,
                    ExternalBans = bans,
                    ExternalBanCount = bans.Count,
                    ActiveExternalBanCount = bans.Count(ban => ban.Active)
                };
            }).ToList()
        }
    });
});

app.MapMethods("/api/client/session", ["PATCH"], async (HttpContext http) =>
{
    var header = http.Request.Headers.Authorization.ToString();
    PanelSession? session = null;
    lock (gate)
    {
        if (header.StartsWith("Bearer ", StringComparison.Ordinal)) tokens.TryGetValue(header[7..], out session);
    }

    if (session is null)
        return Results.Json(new ApiError { Error = "Сессия проверки не найдена или токен недействителен." }, statusCode: 401);

    var update = await ReadBodyAsync<SessionUpdateRequest>(http.Request);
    if (update is null) return Results.BadRequest(new ApiError { Error = "Некорректное обновление сессии." });

    lock (gate)
    {
        session.Status = update.Status;
        session.ProgressPercent = update.ProgressPercent;
        session.CurrentStep = update.CurrentStep;
        session.ErrorMessage = update.ErrorMessage;
        session.Report = update.Report ?? session.Report;
    }

    Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} session {session.Id}: {update.Status} {update.ProgressPercent}% {update.CurrentStep} {update.ErrorMessage}".TrimEnd());
    if (update.Status != "completed")
        return Results.Ok(new SessionUpdateResponse { Ok = true, Session = new UpdatedSession { Status = update.Status, ProgressPercent = update.ProgressPercent } });

    var findings = update.Report?.Steps.SelectMany(step => step.Findings).ToList() ?? [];
    var dangers = findings.Count(finding => finding.Severity == "danger");
    var warnings = findings.Count(finding => finding.Severity == "warning");
    var verdict = dangers > 0 ? "review_required" : warnings > 0 ? "attention" : "clean";
    var riskScore = Math.Min(100, dangers * 35 + warnings * 10);
    Console.WriteLine($"  findings {findings.Count}, risk {riskScore}, verdict {verdict}");
    return Results.Ok(new SessionUpdateResponse
    {
        Ok = true,
        Session = new UpdatedSession
        {
            Status = update.Status,
            ProgressPercent = update.ProgressPercent,
            FindingsCount = findings.Count,
            RiskScore = riskScore,
            Verdict = verdict
        }
    });
});

app.Run();

// A body that is not the expected JSON reads as null.
async Task<T?> ReadBodyAsync<T>(HttpRequest request) where T : class
{
    try
    {
        return await request.ReadFromJsonAsync<T>(jsonOptions);
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        return null;
    }
}

/// <summary>An open check call of the checks file.</summary>
sealed record OpenCall(
    string Id,
    string SteamId,
    string? PlayerName,
    string? PlayerIp,
    CheckServer Server,
    PlayerStats? Stats = null,
    List<RecentKill>? RecentKills = null,
    Dictionary<string, List<ExternalBanContext>>? ExternalBans = null);

/// <summary>A call's session as the stand-in keeps it in memory.</summary>
sealed class PanelSession(string id, DateTimeOffset startedAt)
{
    public string Id => id;
    public DateTimeOffset StartedAt => startedAt;
    public string Status { get; set; } = "pending";
    public int ProgressPercent { get; set; }
    public string? CurrentStep { get; set; }
    public string? ErrorMessage { get; set; }
    public CheckReport? Report { get; set; }
}
