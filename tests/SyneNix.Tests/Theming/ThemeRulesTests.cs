using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Theming.Composition;
using SyneNix.Theming.Models;
using SyneNix.Theming.Services;

namespace SyneNix.Tests.Theming;

public sealed class ThemeRulesTests
{
    private static readonly RgbColor White = new(255, 255, 255);

    [Theory]
    [InlineData("#FFE680", "#F7F7F9", "#1B1B1F")]
    [InlineData("#1A237E", "#121214", "#F2F2F5")]
    public void AccentPaletteKeepsLabelsAndBrandTextReadable(string accent, string page, string text)
    {
        RgbColor.TryParse(accent, out RgbColor accentColor);
        RgbColor.TryParse(page, out RgbColor pageColor);
        RgbColor.TryParse(text, out RgbColor textColor);

        IReadOnlyDictionary<string, RgbColor> palette = AccentPalette.Derive(accentColor, pageColor, White, textColor);

        foreach (string role in new[] { "Interactive.Primary", "Interactive.Primary.Hover", "Interactive.Primary.Pressed" })
        {
            Assert.True(ThemeContrast.Ratio(palette[role], White) >= 4.5, role);
        }

        Assert.True(ThemeContrast.Ratio(palette["Text.Brand"], pageColor) >= 4.5);
    }

    [Fact]
    public void AnExportedThemeParsesBackTheSame()
    {
        ThemeFile theme = new("user.my-202612101200", "Ночь", BuiltinThemes.Graphite,
            new Dictionary<string, RgbColor> { ["Background.App"] = new(16, 16, 24), ["Text.Primary"] = new(240, 240, 240) },
            "small", "compact", "system");

        ThemeFileParseResult parsed = ThemeFiles.Parse(System.Text.Encoding.UTF8.GetBytes(ThemeFiles.Export(theme)), Palette);

        Assert.Null(parsed.Error);
        Assert.Equal(theme with { Colors = parsed.Theme!.Colors }, parsed.Theme);
        Assert.Equal(theme.Colors, parsed.Theme.Colors);
        Assert.Equal(theme.Id, ThemeFiles.UserThemeId("user:" + theme.Id));
        Assert.Null(ThemeFiles.UserThemeId(BuiltinThemes.Graphite));
    }

    [Theory]
    [InlineData("""{"id":"../../settings","name":"x","base":"builtin:graphite"}""")]
    [InlineData("""{"id":"user.a","name":"x","base":"builtin:nowhere"}""")]
    [InlineData("""{"id":"user.a","name":"x","base":"builtin:graphite","colors":{"Text.Primary":"#111111"}}""")]
    [InlineData("""{"id":"user.a","name":"x","base":"builtin:graphite","colors":{"Text.Link":"blue"}}""")]
    [InlineData("not json")]
    public void AThemeThatCannotBeTrustedIsRefused(string json)
    {
        ThemeFileParseResult parsed = ThemeFiles.Parse(System.Text.Encoding.UTF8.GetBytes(json), Palette);

        Assert.Null(parsed.Theme);
        Assert.False(string.IsNullOrWhiteSpace(parsed.Error));
    }

    [Fact]
    public void ProtectedAndUnknownRolesAreDropped()
    {
        ThemeFileParseResult parsed = ThemeFiles.Parse(System.Text.Encoding.UTF8.GetBytes(
            """{"id":"user.a","name":"x","base":"builtin:graphite","colors":{"Status.Error":"#00FF00","No.Such":"#000000","Text.Link":"#8AB4F8"}}"""), Palette);

        Assert.Equal(["Text.Link"], parsed.Theme!.Colors.Keys);
    }

    [AvaloniaFact]
    public async Task AThemePackAppliedFromTheBackgroundRefreshReachesTheWindowsResources()
    {
        using ServiceProvider services = new ServiceCollection()
            .AddSingleton(new ThemePackValidationRules { RequireSignature = false })
            .AddTheming()
            .BuildServiceProvider();
        IResourcePackApplier applier = services.GetServices<IResourcePackApplier>().Single(each => each.Kind == ResourcePackKind.Theme);
        string file = Path.GetTempFileName();
        Dictionary<string, JsonNode> tokens = new ThemePackValidationRules().RequiredTokenKeys.ToDictionary(key => key, _ => (JsonNode)JsonValue.Create("#123456"));
        await File.WriteAllTextAsync(file, System.Text.Json.JsonSerializer.Serialize(
            new ThemePack("night", "Ночь", "1.0.0", "0.1.0", tokens, [], null!), System.Text.Json.JsonSerializerOptions.Web));
        ResourcePackReference reference = new("night", ResourcePackKind.Theme, "1.0.0", "https://cdn.example/night.json", "", true, null, []);

        // The orchestrator's refresh runs on the thread pool, as the start-up service starts it.
        var applied = await Task.Run(() => applier.ApplyAsync(reference, new CachedResourcePack(reference, file, "", DateTimeOffset.UtcNow), CancellationToken.None));

        Assert.True(applied.Success, applied.ErrorMessage);
        Assert.True(Application.Current!.TryFindResource("Ft.Brush.Background.App", out object? brush));
        Assert.Equal(Color.Parse("#123456"), Assert.IsAssignableFrom<ISolidColorBrush>(brush).Color);
        await services.GetRequiredService<IThemeRuntimeService>().ResetAsync();
        File.Delete(file);
    }

    private static IReadOnlyDictionary<string, RgbColor> Palette(string palette) =>
        new Dictionary<string, RgbColor> { ["Background.App"] = new(18, 18, 20), ["Text.Primary"] = new(242, 242, 245) };
}
