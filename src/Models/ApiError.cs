namespace ZalreMex.Check.Models;

/// <summary>
/// Тело ошибки, которое отдаёт сервер.
/// </summary>
public sealed class ApiError
{
    /// <summary>
    /// Nullable because an error body may lack this field.
    /// </summary>
    public string? Error { get; init; }
}
