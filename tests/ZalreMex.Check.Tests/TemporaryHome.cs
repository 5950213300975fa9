namespace ZalreMex.Check.Tests;

/// <summary>
/// Points HOME (the user's folders on Linux) at a temporary folder for one test.
/// </summary>
internal sealed class TemporaryHome : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("HOME");

    public TemporaryHome()
    {
        Path = Directory.CreateTempSubdirectory("zalremex-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Path);
    }

    public string Path { get; }

    /// <summary>Writes a file under the home folder, creating its folders.</summary>
    public string Write(string relativePath, string content = "test")
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _previous);
        Directory.Delete(Path, true);
    }
}
