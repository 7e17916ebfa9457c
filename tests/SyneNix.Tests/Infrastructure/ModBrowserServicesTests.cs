/*
 * Runs the mod catalog services against the Modrinth API served at standIn.BaseUrl. The tests
 * check search order and category filtering, the notice given when no CurseForge key is set, a
 * project's details with its versions, and a modpack import that survives export and import again.
 * Each service gets fresh MemorySettings built from standIn.Settings with only the Modrinth base
 * URL replaced.
 */
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Mods;
using SyneNix.Infrastructure.Services.Minecraft.Mods;

namespace SyneNix.Tests.Infrastructure;

/// <summary>The mod catalog and a project's page against the stand-in's Modrinth (stubs/CalbeTia.Stub/seed.modrinth.json).</summary>
public sealed class ModBrowserServicesTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Base URL of the Modrinth API, built by adding "/modrinth/v2" to standIn.BaseUrl.
    /// </summary>
    private string ModrinthBase => standIn.BaseUrl + "/modrinth/v2";

    /// <summary>
    /// Builds new settings on every access, so no test can change what another sees.
    /// </summary>
    private MemorySettings Settings => new(standIn.Settings with { ModrinthApiBaseUrl = ModrinthBase });

    /// <summary>
    /// Builds a search for mods with an empty query and the given sort and category. With no
    /// sources passed the source set is empty, which is how the Rating search below is made.
    /// </summary>
    private static ModSearchRequest Mods(ModSearchSort sort, string? category = null, params ModSourceKind[] sources)
        => new(string.Empty, LauncherContentType.Mod, null, null, sources.ToHashSet(), category, sort);

    [Fact]
    public async Task SearchKeepsTheAskedOrderAndCategoryAndReportsCurseForgeWithoutAKey()
    {
        ProductionModBrowserService browser = new(Http, Settings);

        IReadOnlyList<ModSearchResult> byDownloads = await browser.SearchAsync(Mods(ModSearchSort.Downloads, null, ModSourceKind.Modrinth), None);
        ModSearchOutcome byFollows = await browser.SearchWithNoticesAsync(Mods(ModSearchSort.Rating), None);
        IReadOnlyList<ModSearchResult> utility = await browser.SearchAsync(Mods(ModSearchSort.Downloads, "utility", ModSourceKind.Modrinth), None);

        // Sorted by downloads, the first five come back in this fixed order, Stub Core first.
        Assert.Equal(["Stub Core", "Swift Render", "Pocket Map", "Ore Lantern", "Quiet HUD"], byDownloads.Take(5).Select(result => result.Name));
        Assert.Equal(("Lq7cR2aX", "https://modrinth.com/mod/stub-core"), (byDownloads[0].Id, byDownloads[0].ProjectUrl));
        // Sorting by rating gives a different order, which shows the asked sort reaches the
        // catalog.
        Assert.Equal(["Swift Render", "Quiet HUD", "Pocket Map", "Stub Core", "Ore Lantern"], byFollows.Results.Take(5).Select(result => result.Name));
        // This search named no source, and no CurseForge key is set, so the outcome flags
        // CurseForge as not connected and carries notices.
        Assert.True(byFollows.CurseForgeNotConnected);
        Assert.NotEmpty(byFollows.Notices);
        // The "utility" category keeps only three projects, still in download order.
        Assert.Equal(["Pocket Map", "Ore Lantern", "Quiet HUD"], utility.Select(result => result.Name));
    }

    [Fact]
    public async Task AProjectPageComesWithItsVersionsNewestFirst()
    {
        // The project is found through search first, so GetAsync receives a real search result
        // rather than a hand-made one.
        ModSearchResult swiftRender = (await new ProductionModBrowserService(Http, Settings)
                .SearchAsync(Mods(ModSearchSort.Downloads, null, ModSourceKind.Modrinth), None))
            .Single(result => result.Id == "Sw1fTr3n");

        ModDetails details = await new ModrinthDetailsService(Http, Settings).GetAsync(swiftRender, None);

        // Two versions come back newest first: 0.6.0 as a release ahead of 0.5.0 as a beta.
        Assert.Equal(["0.6.0", "0.5.0"], details.Versions.Select(version => version.Number));
        Assert.Equal(["release", "beta"], details.Versions.Select(version => version.Type));
        Assert.Equal("GNU Lesser General Public License v3.0 only", details.License);
        Assert.Contains("Rebuilds chunks off the main thread", details.Description);
        Assert.Contains(details.Links, link => link.Url == new Uri("https://example.invalid/swift-render/wiki"));
    }

    [Fact]
    public async Task AnMrpackIsImportedByItsFilesHashesAndSurvivesExport()
    {
        var directory = TestDataRoot.NewPaths().Root;
        // Besides the catalog mods, the pack lists one extra file with a made-up SHA-1. The test
        // expects it to come back as a ManualArchive entry keyed by its path and named "handmade".
        var pack = await standIn.MrpackAsync(directory, new { path = "mods/handmade.jar", hashes = new { sha1 = new string('0', 40) } });

        ProductionModBrowserService browser = new(Http, Settings);
        ModpackImportResult imported = await browser.ImportModpackAsync(pack, None);

        Assert.True(imported.Success, imported.Message);
        ModGroup group = imported.ImportedGroup!;
        // Name, game version and loader come from the pack itself.
        Assert.Equal(("Two Mods", "1.20.1", "fabric"), (group.Name, group.MinecraftVersion, group.Loader));
        Assert.Equal(
            [("Lq7cR2aX", ModSourceKind.Modrinth, "Stub Core"), ("Pk4mAp9Z", ModSourceKind.Modrinth, "Pocket Map"), ("mods/handmade.jar", ModSourceKind.ManualArchive, "handmade")],
            group.Entries.Select(entry => (entry.ProjectId, entry.Source, entry.Name)));

        // Exporting the imported group and importing the result again must give equal entries, in
        // the same order.
        string exported = await browser.ExportGroupAsync(group, Path.Combine(directory, "out"), None);
        ModpackImportResult reimported = await browser.ImportModpackAsync(exported, None);
        Assert.Equal(group.Entries, reimported.ImportedGroup!.Entries);
    }
}
