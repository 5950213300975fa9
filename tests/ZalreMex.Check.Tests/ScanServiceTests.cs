/*
 * Runs ScanService against a temporary home to check the order of its steps, what some of them
 * find, and how it stops on cancellation. RunAsync takes two callbacks: one called with a step's
 * definition and index when the step starts, the other with its result and index when it
 * completes. The tests record these indices.
 */
using Microsoft.Data.Sqlite;
using ZalreMex.Check.Models;
using ZalreMex.Check.Services;

namespace ZalreMex.Check.Tests;

public sealed class ScanServiceTests
{
    /// <summary>
    /// Only the second account carries an external ban (active, project "Other", reason "Читы").
    /// The accounts step is expected to report it as a danger finding, and to give an info finding
    /// for each of the two accounts.
    /// </summary>
    private static readonly SteamAccount[] Accounts =
    [
        new("76561198000000001", "Player", true, true),
        new("76561198000000002", "Alt", false, false, ActiveExternalBanCount: 1, ExternalBanCount: 1,
            ExternalBans: [new ExternalBanContext { ProjectName = "Other", Reason = "Читы", Active = true }], ExternalBansChecked: true)
    ];

    [Fact]
    public async Task RunAsync_RunsEveryStepInOrder_AndFindsTracesInTheUserFolders()
    {
        using var home = new TemporaryHome();
        var cheat = home.Write("Downloads/rust_aimbot_loader.exe");
        var macro = home.Write(".local/share/LGHUB/scripts/rust.lua", "MoveMouseRelative(0, 3)");
        var started = new List<(string, int)>();
        var completed = new List<(string, int)>();

        var results = await new ScanService(new SteamDiscoveryService(), Accounts).RunAsync(
            (definition, index) => { started.Add((definition.Id, index)); return Task.CompletedTask; },
            (result, index) => { completed.Add((result.Id, index)); return Task.CompletedTask; },
            CancellationToken.None);

        // Both callbacks must see exactly this sequence, so each of the 14 steps starts once and
        // completes once, in definition order.
        var expected = ScanService.Steps.Select((step, index) => (step.Id, index)).ToList();
        Assert.Equal(14, expected.Count);
        Assert.Equal(expected, started);
        Assert.Equal(expected, completed);
        Assert.Equal(cheat, Assert.Single(Step(results, "filesystem.indicators").Findings).Path);
        var recoil = Assert.Single(Step(results, "macro.configs").Findings);
        Assert.Equal(("macro.configs.logitech-recoil", "macro", "danger", macro), (recoil.RuleId, recoil.Category, recoil.Severity, recoil.Path));
        var accounts = Step(results, "steam.accounts").Findings;
        Assert.Equal(2, accounts.Count(finding => finding.Severity == "info"));
        Assert.Contains("Other: Читы", Assert.Single(accounts, finding => finding.Severity == "danger").Evidence);
        // windows.events is expected to end as failed here, while every other step completes.
        Assert.Equal("failed", Step(results, "windows.events").Status);
        Assert.All(results.Where(result => result.Id != "windows.events"), result => Assert.Equal("completed", result.Status));
    }

    [Fact]
    public async Task RunAsync_BrowserStep_ReadsHistoryAndSignedInAddresses()
    {
        using var home = new TemporaryHome();
        var userData = ".local/share/Google/Chrome/User Data";
        // Local State lists two profiles, but only Default has a non-empty user_name, so exactly
        // one address is expected.
        home.Write($"{userData}/Local State", """{"profile":{"info_cache":{"Default":{"user_name":"player@mail.ru"},"Profile 1":{"user_name":""}}}}""");
        var history = home.Write($"{userData}/Default/History", "");
        // With pooling off, disposing the connection closes the file. The scan can then read it,
        // and TemporaryHome can delete the folder.
        using (var connection = new SqliteConnection($"Data Source={history};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE urls (id INTEGER PRIMARY KEY, url TEXT NOT NULL, title TEXT, last_visit_time INTEGER NOT NULL);
                INSERT INTO urls (url, title, last_visit_time) VALUES
                    ('https://cheats.example/rust-aimbot', 'Rust', 13400000000000000),
                    ('https://news.example/', 'Новости', 13400000000000000);
                """;
            command.ExecuteNonQuery();
        }

        var results = await new ScanService(new SteamDiscoveryService(), []).RunAsync(
            (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, CancellationToken.None);

        var browser = Step(results, "browser.artifacts");
        var visit = Assert.Single(browser.Findings);
        Assert.Equal("https://cheats.example/rust-aimbot", visit.Evidence);
        Assert.Equal(DateTimeOffset.FromFileTime(134_000_000_000_000_000), visit.ObservedAt);
        Assert.Equal(["player@mail.ru"], browser.EmailAddresses);
    }

    [Fact]
    public async Task RunAsync_CancelledWhenAStepStarts_StopsBeforeAnyLaterStep()
    {
        using var cancellation = new CancellationTokenSource();
        var started = new List<int>();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ScanService(new SteamDiscoveryService(), Accounts).RunAsync(
            (_, index) =>
            {
                started.Add(index);
                // Cancelling inside the start callback for index 2 must make RunAsync throw before
                // any later step reaches its start callback.
                if (index == 2) cancellation.Cancel();
                return Task.CompletedTask;
            },
            (_, _) => Task.CompletedTask,
            cancellation.Token));

        Assert.Equal([0, 1, 2], started);
    }

    /// <summary>
    /// Single throws unless exactly one result has the id, so each step id must appear once.
    /// </summary>
    private static ScanStepResult Step(List<ScanStepResult> results, string id) => results.Single(result => result.Id == id);
}
