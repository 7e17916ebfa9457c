using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

// One Avalonia application for every headless test of the assembly.
[assembly: AvaloniaTestApplication(typeof(SyneNix.Tests.App.HeadlessApp))]

namespace SyneNix.Tests.App;

/// <summary>
/// The launcher's look as App.axaml composes it (Fluent, the shared styles and resources), drawn with Skia
/// so that images decode for real.
/// </summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add((IStyle)AvaloniaXamlLoader.Load(new Uri("avares://SyneNix.App/Assets/Styles/SyneNixStyles.axaml")));
        Resources.MergedDictionaries.Add((IResourceProvider)AvaloniaXamlLoader.Load(new Uri("avares://SyneNix.App/Assets/Styles/SyneNixResources.axaml")));
    }
}
