/*
 * Checks MojangRuleEvaluator.IsAllowed on rule lists in the version-JSON form. The theory shows
 * three cases: an allow with an OS condition admits only that OS, a later matching disallow
 * overrides an earlier unconditional allow, and an element with no rules is allowed. The fact
 * covers feature conditions: quick-play multiplayer only under FeaturesFor(joinServer: true),
 * custom resolution on under LauncherFeatures, and demo user off.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using SyneNix.Infrastructure.Launching;

namespace SyneNix.Tests.Launching;

public sealed class MojangRuleEvaluatorTests
{
    /// <summary>
    /// The architecture and OS version ("10.0" or "") do not matter here, because none of these
    /// rules test them.
    /// </summary>
    [Theory]
    [InlineData("""{"rules":[{"action":"allow","os":{"name":"osx"}}]}""", "osx", true)]
    [InlineData("""{"rules":[{"action":"allow","os":{"name":"osx"}}]}""", "linux", false)]
    [InlineData("""{"rules":[{"action":"allow"},{"action":"disallow","os":{"name":"windows"}}]}""", "windows", false)]
    [InlineData("""{"rules":[{"action":"allow"},{"action":"disallow","os":{"name":"windows"}}]}""", "linux", true)]
    [InlineData("""{"value":"--demo"}""", "linux", true)]
    public void TheLastMatchingOsRuleDecides(string json, string os, bool allowed) =>
        Assert.Equal(allowed, MojangRuleEvaluator.IsAllowed(
            JsonDocument.Parse(json).RootElement, MojangRuleEvaluator.LauncherFeatures, os, Architecture.X64, "10.0"));

    [Fact]
    public void QuickPlayArgumentsOnlyWhenJoiningAServer()
    {
        JsonElement quickPlay = JsonDocument.Parse("""{"rules":[{"action":"allow","features":{"is_quick_play_multiplayer":true}}]}""").RootElement;
        JsonElement resolution = JsonDocument.Parse("""{"rules":[{"action":"allow","features":{"has_custom_resolution":true}}]}""").RootElement;
        JsonElement demo = JsonDocument.Parse("""{"rules":[{"action":"allow","features":{"is_demo_user":true}}]}""").RootElement;

        Assert.False(MojangRuleEvaluator.IsAllowed(quickPlay, MojangRuleEvaluator.FeaturesFor(joinServer: false), "linux", Architecture.X64, ""));
        Assert.True(MojangRuleEvaluator.IsAllowed(quickPlay, MojangRuleEvaluator.FeaturesFor(joinServer: true), "linux", Architecture.X64, ""));
        Assert.True(MojangRuleEvaluator.IsAllowed(resolution, MojangRuleEvaluator.LauncherFeatures, "linux", Architecture.X64, ""));
        Assert.False(MojangRuleEvaluator.IsAllowed(demo, MojangRuleEvaluator.LauncherFeatures, "linux", Architecture.X64, ""));
    }
}
