namespace ZalreMex.Check.Models;

/// <summary>
/// Результат поиска: найденные файлы, число просмотренных файлов,
/// затраченное время и признак достижения лимита.
/// </summary>
public sealed record FileSearchResponse(
    IReadOnlyList<FileSearchResult> Results,
    int InspectedFiles,
    TimeSpan Elapsed,
    bool LimitReached);
