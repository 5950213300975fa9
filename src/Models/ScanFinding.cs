/*
 * Describes one finding with fixed JSON names for its fields; the Has* flags and the severity
 * caption are computed for display and kept out of JSON by JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace ZalreMex.Check.Models;

/// <summary>
/// Одна конкретная находка проверки.
/// </summary>
public sealed class ScanFinding
{
    [JsonPropertyName("ruleId")] public required string RuleId { get; init; }
    [JsonPropertyName("category")] public required string Category { get; init; }
    [JsonPropertyName("title")] public required string Title { get; init; }
    [JsonPropertyName("severity")] public required string Severity { get; init; }
    [JsonPropertyName("evidence")] public string? Evidence { get; init; }
    [JsonPropertyName("path")] public string? Path { get; init; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    [JsonPropertyName("observedAt")] public DateTimeOffset? ObservedAt { get; init; }

    /// <summary>
    /// Whitespace-only strings count as absent, so "  " gives false just as null does.
    /// </summary>
    [JsonIgnore] public bool HasEvidence => !string.IsNullOrWhiteSpace(Evidence);
    [JsonIgnore] public bool HasPath => !string.IsNullOrWhiteSpace(Path);
    [JsonIgnore] public bool HasSha256 => !string.IsNullOrWhiteSpace(Sha256);

    /// <summary>
    /// Any severity other than "danger" or "warning", including an unknown value, maps to the
    /// informational caption; the match is case-sensitive.
    /// </summary>
    [JsonIgnore]
    public string SeverityCaption => Severity switch
    {
        "danger" => "ОПАСНО",
        "warning" => "ВНИМАНИЕ",
        _ => "ИНФОРМАЦИЯ"
    };
}
