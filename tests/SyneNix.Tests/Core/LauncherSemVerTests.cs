/*
 * Checks which texts LauncherSemVer accepts and how it orders releases and betas.
 */
using SyneNix.Core.Updates;

namespace SyneNix.Tests.Core;

public sealed class LauncherSemVerTests
{
    /// <summary>
    /// These are rejected: two parts, a leading zero, a suffix other than beta, a beta number with
    /// a leading zero, a trailing space, and null.
    /// </summary>
    [Theory]
    [InlineData("1.2")]
    [InlineData("01.2.3")]
    [InlineData("1.2.3-rc.1")]
    [InlineData("1.2.3-beta.01")]
    [InlineData("1.2.3 ")]
    [InlineData(null)]
    public void RejectsWhatIsNotAReleaseOrBeta(string? text) =>
        Assert.False(LauncherSemVer.TryParse(text, out _));

    [Fact]
    public void BetasSortBetweenTheLastReleaseAndTheirOwn()
    {
        string[] ordered = ["2.2.1", "2.2.2-beta.5", "2.2.2-beta.10", "2.2.2", "2.10.0"];
        // The versions are parsed in reverse and sorted: beta.10 follows beta.5 and 2.10.0 follows
        // 2.2.2, so the parts compare as numbers, and ToString must return each original text.
        LauncherSemVer[] versions = ordered.Reverse().Select(LauncherSemVer.Parse).Order().ToArray();

        Assert.Equal(ordered, versions.Select(version => version.ToString()));
        Assert.True(LauncherSemVer.Parse("2.2.2-beta.5") < LauncherSemVer.Parse("2.2.2"));
    }
}
