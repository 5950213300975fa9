/*
 * Result of one check step together with its findings, serialized under fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace ZalreMex.Check.Models;

public sealed class ScanStepResult
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("label")] public required string Label { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("summary")] public string? Summary { get; init; }
    [JsonPropertyName("durationMs")] public long? DurationMs { get; init; }
    /// <summary>
    /// Starts empty, so a step built without findings writes an empty array rather than null.
    /// </summary>
    [JsonPropertyName("findings")] public List<ScanFinding> Findings { get; init; } = [];

    /// <summary>
    /// Left out of written JSON when null, so a step that sets no addresses omits the key.
    /// </summary>
    [JsonPropertyName("emailAddresses")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? EmailAddresses { get; init; }
}
