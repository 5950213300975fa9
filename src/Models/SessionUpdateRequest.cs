namespace ZalreMex.Check.Models;

/// <summary>
/// Частичное обновление сессии: статус, прогресс, текущий шаг,
/// сообщение об ошибке и итоговый отчёт.
/// </summary>
public sealed class SessionUpdateRequest
{
    public required string Status { get; init; }
    /// <summary>
    /// Required, so every update must send a progress value even when only the status changes.
    /// </summary>
    public required int ProgressPercent { get; init; }

    public string? CurrentStep { get; init; }

    public string? ErrorMessage { get; init; }

    public CheckReport? Report { get; init; }
}
