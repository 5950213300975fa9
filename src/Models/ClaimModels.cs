/*
 * Data shapes for one claim exchange. ClaimRequest sends the active Steam ID, the other Steam IDs
 * found on the machine, and device and version strings. ClaimResponse returns a token, a session
 * summary and a player check context. That context nests the server, aggregate stats, recent
 * kills, combat logs and Steam accounts. Its list members start as empty lists, so when JSON
 * leaves out one of these properties it reads as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace ZalreMex.Check.Models;

public sealed class ClaimRequest
{
    public required string ActiveSteamId { get; init; }

    public required List<string> DetectedSteamIds { get; init; }

    public required string DeviceHash { get; init; }

    public required string ClientVersion { get; init; }

    public required string OsVersion { get; init; }
}

public sealed class ClaimResponse
{
    public required string Token { get; init; }

    public required ClientSessionSummary Session { get; init; }

    public required PlayerCheckContext Check { get; init; }
}

public sealed class ClientSessionSummary
{
    public required string Id { get; init; }

    public required string Status { get; init; }

    /// <summary>
    /// Not marked required, so a payload without this value leaves it at 0.
    /// </summary>
    public int ProgressPercent { get; init; }
}

public sealed class PlayerCheckContext
{
    public required string Id { get; init; }

    public required string SteamId { get; init; }

    public string? PlayerName { get; init; }

    public required CheckServer Server { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required string IpComparison { get; init; }

    public required PlayerStats Stats { get; init; }

    public List<RecentKill> RecentKills { get; init; } = [];

    public List<CombatLogDetail> CombatLogs { get; init; } = [];

    public List<SteamAccountContext> SteamAccounts { get; init; } = [];
}

public sealed class CheckServer
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? LogoImageUrl { get; init; }
}

public sealed class PlayerStats
{
    public int Kills { get; init; }

    public int Deaths { get; init; }

    public double? Kdr { get; init; }

    public int HitsHead { get; init; }

    public int HitsTorso { get; init; }

    public int HitsLimbs { get; init; }

    public int ReportsCount { get; init; }

    public int PlaytimeSeconds { get; init; }
}

public sealed class RecentKill
{
    public required string Id { get; init; }

    public required DateTimeOffset KilledAt { get; init; }

    public required string KillerSteamId { get; init; }

    public string? KillerName { get; init; }

    public required string VictimSteamId { get; init; }

    public string? VictimName { get; init; }

    public string? Weapon { get; init; }

    public double? DistanceM { get; init; }

    public string? HitBone { get; init; }

    public bool IsHeadshot { get; init; }

    public bool HasCombatLog { get; init; }

    /// <summary>
    /// Builds a one-line label from several parts. It starts with the victim name, or the victim
    /// Steam ID when the name is null or whitespace, then adds the weapon or a fallback word. It
    /// appends the distance rounded to whole metres when present. It adds the headshot marker when
    /// IsHeadshot is set or HitBone contains "head" in any case. For example, VictimName null,
    /// Weapon "AK", DistanceM 42.6 and HitBone "Head" give "&lt;id&gt; · AK · 43 м" plus the
    /// marker. JsonIgnore keeps this text out of serialized output.
    /// </summary>
    [JsonIgnore]
    public string Description =>
        $"{(string.IsNullOrWhiteSpace(VictimName) ? VictimSteamId : VictimName)} · {Weapon ?? "оружие"}" +
        $"{(DistanceM is null ? string.Empty : $" · {DistanceM:0} м")}" +
        $"{((IsHeadshot || (HitBone?.Contains("head", StringComparison.OrdinalIgnoreCase) ?? false)) ? " · В ГОЛОВУ" : string.Empty)}";
}

public sealed class CombatLogDetail
{
    public required string Id { get; init; }

    /// <summary>
    /// Typed as object, so System.Text.Json hands the log back as a raw JsonElement rather than a
    /// typed model.
    /// </summary>
    public object? CombatLog { get; init; }
}
