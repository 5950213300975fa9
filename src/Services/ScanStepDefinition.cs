/*
 * An immutable record holding a scan step's identifier, label and description text.
 */
namespace ZalreMex.Check.Services;

public sealed record ScanStepDefinition(
    string Id,
    string Label,
    string Description);
