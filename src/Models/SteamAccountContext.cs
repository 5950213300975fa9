/*
 * Steam profile data with the player's bans from other projects; each ban is held as an
 * ExternalBanContext in the ExternalBans list.
 */
namespace ZalreMex.Check.Models;

/// <summary>
/// Профиль и внешние баны Steam-пользователя.
/// </summary>
public sealed class SteamAccountContext
{
    public required string SteamId { get; init; }
    public bool Active { get; init; }

    /// <summary>Отображаемое имя Steam-профиля.</summary>
    public string? Name { get; init; }

    public string? AvatarUrl { get; init; }
    public string? ProfileUrl { get; init; }
    public int ActiveExternalBanCount { get; init; }
    public int ExternalBanCount { get; init; }
    public bool ExternalBansTruncated { get; init; }
    /// <summary>
    /// Starts as an empty list, so a context built without bans never holds a null list.
    /// </summary>
    public List<ExternalBanContext> ExternalBans { get; init; } = [];
}

/// <summary>
/// Одна запись о бане игрока другим проектом.
/// </summary>
public sealed class ExternalBanContext
{
    public int BanId { get; init; }
    public required string ProjectName { get; init; }
    public string? ProjectLogoUrl { get; init; }
    public string? ProjectWebsite { get; init; }

    public required string Reason { get; init; }

    /// <summary>
    /// Both times are plain integers; UnbanAt is nullable, so a ban may carry no end time.
    /// </summary>
    public int BanAt { get; init; }
    public int? UnbanAt { get; init; }
    public bool Active { get; init; }
}
