/*
 * Immutable record holding a Steam account and the results of its external ban check, and deriving
 * the Russian display strings shown for it; every text property builds on DisplayName or
 * BanCaption.
 */
namespace ZalreMex.Check.Models;

public sealed record SteamAccount(
    string SteamId,
    string PersonaName,
    bool IsActive,
    bool IsMostRecent,
    string? AvatarUrl = null,
    int ActiveExternalBanCount = 0,
    int ExternalBanCount = 0,
    IReadOnlyList<ExternalBanContext>? ExternalBans = null,
    bool ExternalBansChecked = false)
{
    /// <summary>
    /// A blank or whitespace-only persona name falls back to the SteamId.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(PersonaName) ? SteamId : PersonaName;

    public string Caption => IsActive
        ? $"{DisplayName} · активный · {SteamId}"
        : $"{DisplayName} · {SteamId}";

    /// <summary>
    /// There are three states: not yet checked, checked with zero bans, or checked with counts such
    /// as 1 active of 3 total.
    /// </summary>
    public string BanCaption => ExternalBansChecked
        ? ExternalBanCount == 0
            ? "Баны на других проектах не найдены"
            : $"Баны RCC: {ActiveExternalBanCount} активных · {ExternalBanCount} всего"
        : "Проверка банов ожидает запуска";

    public bool HasActiveExternalBans => ActiveExternalBanCount > 0;

    /// <summary>
    /// Shows at most eight bans, one per line. A null or empty list falls back to BanCaption.
    /// </summary>
    public string BanDetails => ExternalBans is { Count: > 0 }
        ? string.Join(
            Environment.NewLine,
            ExternalBans
                .Take(8)
                .Select(ban => $"{ban.ProjectName}: {ban.Reason}{(ban.Active ? " · активен" : "")}"))
        : BanCaption;
}
