/*
 * Checks that ShortcutResolver.Resolve turns a .url file into the URL from its InternetShortcut
 * section, and returns a plain file, or a .url it cannot read, unchanged.
 */
using OmniDock.Helpers;
using Xunit;

namespace OmniDock.Tests;

public sealed class ShortcutResolverTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("OmniDockTests-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void UrlFileResolvesToTheUrlOfItsInternetShortcutSection()
    {
        var path = Path.Combine(_directory, "Example.url");
        // A DEFAULT section with a BASEURL key comes first, so the expected result only appears if
        // URL is read from the InternetShortcut section.
        File.WriteAllText(path, "[DEFAULT]\r\nBASEURL=https://other.example/\r\n[InternetShortcut]\r\nURL=https://example.com/page\r\nIconIndex=0\r\n");

        Assert.Equal("https://example.com/page", ShortcutResolver.Resolve(path));
    }

    [Fact]
    public void PlainFileAndUnreadableShortcutStayThemselves()
    {
        var plain = Path.Combine(_directory, "notes.txt");
        // The text file holds a URL= line, so this checks that the content alone does not make it
        // resolve like a .url file.
        File.WriteAllText(plain, "URL=https://example.com/");
        var missing = Path.Combine(_directory, "missing.url");

        Assert.Equal(plain, ShortcutResolver.Resolve(plain));
        Assert.Equal(missing, ShortcutResolver.Resolve(missing));
    }
}
