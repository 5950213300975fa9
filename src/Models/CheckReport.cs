/*
 * Scan report serialized with fixed JSON names; the schema version defaults to 1 unless a caller
 * sets it.
 */
using System.Text.Json.Serialization;

namespace ZalreMex.Check.Models;

public sealed class CheckReport
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("generatedAt")] public required DateTimeOffset GeneratedAt { get; init; }
    [JsonPropertyName("steps")] public required List<ScanStepResult> Steps { get; init; }
}
