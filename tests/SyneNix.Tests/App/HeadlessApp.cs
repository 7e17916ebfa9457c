using Avalonia;
using Avalonia.Headless;

// One Avalonia application for every headless test of the assembly.
[assembly: AvaloniaTestApplication(typeof(SyneNix.Tests.App.HeadlessApp))]

namespace SyneNix.Tests.App;

/// <summary>
/// The launcher's own App (its App.axaml: Fluent, the shared styles and resources) on the headless
/// platform, drawn with Skia so that images decode for real. Without a desktop lifetime App starts no host:
/// each test composes its own services.
/// </summary>
public static class HeadlessApp
{
    /// <summary>
    /// UseHeadlessDrawing = false drops the stub drawing, so Skia decodes images and they report
    /// their real pixel sizes.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SyneNix.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
