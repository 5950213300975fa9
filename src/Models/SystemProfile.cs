namespace ZalreMex.Check.Models;

/// <summary>
/// Профиль системы: Windows, процессор, видеокарта, память и экран.
/// </summary>
public sealed record SystemProfile(
    string? Windows,
    string? InstalledAt,
    string? BootedAt,
    string? Processor,
    string? Graphics,
    string? Memory,
    string? Screen,
    string? Architecture);
