/*
 * Writes three files into a temporary home and checks that FileSearchService matches a query as
 * part of a file name or as an extension, ignoring case.
 */
using ZalreMex.Check.Services;

namespace ZalreMex.Check.Tests;

public sealed class FileSearchServiceTests
{
    [Fact]
    public async Task SearchAsync_MatchesPartOfNameOrExtension_IgnoringCase()
    {
        using var home = new TemporaryHome();
        home.Write("Downloads/Rust_AimBot_v2.EXE");
        home.Write("Documents/notes.txt");
        home.Write("Steam/config/aimbot.cfg");
        var steamPath = Path.Combine(home.Path, "Steam");

        var byName = await new FileSearchService().SearchAsync("aimbot", steamPath, CancellationToken.None);
        var byExtension = await new FileSearchService().SearchAsync(".exe", null, CancellationToken.None);

        // Size 4 is the byte length of "test", the default content that TemporaryHome.Write puts
        // in each file.
        Assert.Contains(byName.Results, result => result.Name == "Rust_AimBot_v2.EXE" && result.Size == 4);
        Assert.Contains(byName.Results, result => result.Name == "aimbot.cfg");
        Assert.Equal("Rust_AimBot_v2.EXE", Assert.Single(byExtension.Results).Name);
        Assert.False(byExtension.LimitReached);
    }
}
