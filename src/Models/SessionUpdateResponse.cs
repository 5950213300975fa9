/*
 * Server reply to a session update: an ok flag and the resulting session state, whose risk score
 * and verdict may be absent.
 */
namespace ZalreMex.Check.Models;

public sealed class SessionUpdateResponse
{
    public bool Ok { get; init; }
    public required UpdatedSession Session { get; init; }
}

public sealed class UpdatedSession
{
    public required string Status { get; init; }
    public int ProgressPercent { get; init; }
    public int FindingsCount { get; init; }
    public int? RiskScore { get; init; }
    public string? Verdict { get; init; }
}
