/*
 * Checks that GetShareRoot cuts a UNC path down to its \\server\share prefix, and gives null for a
 * drive path or for a bare server name with no share.
 */
using OmniDock.Helpers;
using Xunit;

namespace OmniDock.Tests;

public class NetworkShareHelperTests
{
    [Theory]
    [InlineData(@"\\srv\share\a\b", @"\\srv\share")]
    [InlineData(@"\\srv\share", @"\\srv\share")]
    [InlineData(@"C:\x", null)]
    [InlineData(@"\\srv", null)]
    public void ShareRootIsServerAndShareOfUncPaths(string path, string? expected)
    {
        Assert.Equal(expected, NetworkShareHelper.GetShareRoot(path));
    }
}
