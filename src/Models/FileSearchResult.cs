namespace ZalreMex.Check.Models;

/// <summary>
/// Один найденный файл. Размер и дата уже приведены к удобному для UI
/// виду, так что ViewModel не должен заниматься форматированием.
/// </summary>
public sealed record FileSearchResult(
    string Name,
    string FullPath,
    string Directory,
    string Extension,
    long Size,
    DateTime LastWriteTime)
{
    /// <summary>
    /// Размер в читаемом виде: 12,4 MB, 845 KB и т.п.
    /// </summary>
    public string SizeCaption => Size switch
    {
        >= 1_073_741_824 => $"{Size / 1_073_741_824.0:0.0} GB",
        >= 1_048_576 => $"{Size / 1_048_576.0:0.0} MB",
        >= 1_024 => $"{Size / 1024.0:0.0} KB",
        _ => $"{Size} B"
    };

    /// <summary>Момент модификации в формате дд.ММ.гггг ЧЧ:мм.</summary>
    public string LastWriteCaption => LastWriteTime.ToString("dd.MM.yyyy HH:mm");
}
