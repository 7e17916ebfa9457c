/*
 * Drives the settings page and the theme service through an AppWorld built on the StandIn given to
 * each test, in a headless Avalonia window. The page tests activate a SettingsViewModel, bind it
 * to a SettingsView and show it. They then change controls found by name and wait with
 * AppWorld.UntilAsync until the change reaches the ISettingsService store. The theme tests change
 * palette resources that the whole process shares, so each puts a theme back in a finally block.
 * The second class also switches the interface language, so it runs in the LocTests collection.
 * OpenAsync is shared with the appearance test to reach one category's page.
 */
using System.IO.Compression;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyneNix.App;
using SyneNix.App.Services.Di;
using SyneNix.App.Views.Pages;
using SyneNix.Core.Localization;
using SyneNix.Tests.Core;
using SyneNix.App.Services.Theming;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.Core.Services.Settings;
using SyneNix.Theming.Avalonia;
using SyneNix.Theming.Models;

namespace SyneNix.Tests.App;

/// <summary>The settings page: saving a setting, themes, the support report and the update check.</summary>
public sealed class SettingsTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task ASettingChangedOnThePageIsReadBackByANewPage()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        SettingsViewModel settings = world.Get<SettingsViewModel>();
        // Activation comes before the view is bound and before before is read, so before is the
        // value the activated page holds.
        await settings.ActivateAsync(CancellationToken.None);
        SettingsView view = new() { DataContext = settings };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();
        bool before = settings.ShowConsoleOnStart;

        // Single fails the test if no CheckBox has this name, or if more than one does.
        CheckBox consoleOnStart = view.GetLogicalDescendants().OfType<CheckBox>().Single(check => check.Name == "ConsoleOnStartCheck");
        consoleOnStart.IsChecked = !before;
        // The predicate loads the settings anew on each poll and blocks on the result. The test
        // therefore waits for the checkbox change to be written instead of assuming it is stored
        // at once.
        await AppWorld.UntilAsync(() => world.Get<ISettingsService>().LoadAsync(CancellationToken.None).Result.ShowConsoleOnGameStart != before);
        // The view model is asked of the container again and activated, so the assertion checks
        // the value read back after the save.
        SettingsViewModel reopened = world.Get<SettingsViewModel>();
        await reopened.ActivateAsync(CancellationToken.None);

        Assert.Equal(!before, reopened.ShowConsoleOnStart);
        // Index 5 of the category list is the page holding a button bound to the first view
        // model's CheckUpdatesCommand. RunJobs lets the dispatcher build that page before the
        // search.
        view.FindControl<ListBox>("CategoryList")!.SelectedIndex = 5;
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(view.GetLogicalDescendants().OfType<Button>(), button => button.Command == settings.CheckUpdatesCommand);
    }

    [AvaloniaFact]
    public async Task AJvmArgumentTypedOnTheAdvancedPageIsSaved()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        // OpenAsync selects the Advanced entry of the category list, so the JVM arguments box
        // exists in the logical tree.
        SettingsView view = await OpenAsync(world, SettingsCategory.Advanced);

        view.GetLogicalDescendants().OfType<TextBox>().Single(box => box.Name == "JvmArgumentsBox").Text = "-Xss4m";

        // Setting Text is the only action taken; the wait ends once the stored CustomJvmArguments
        // equals the typed text.
        await AppWorld.UntilAsync(() => world.Get<ISettingsService>().LoadAsync(CancellationToken.None).Result.CustomJvmArguments == "-Xss4m");
    }

    /// <summary>The settings page in a window, showing the category's page as a click on the category list does.</summary>
    internal static async Task<SettingsView> OpenAsync(AppWorld world, SettingsCategory category)
    {
        SettingsViewModel settings = world.Get<SettingsViewModel>();
        await settings.ActivateAsync(CancellationToken.None);
        SettingsView view = new() { DataContext = settings };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();
        ListBox categories = view.FindControl<ListBox>("CategoryList")!;
        // The list shows SettingsCategory's order; Performance has no page of its own.
        categories.SelectedIndex = (int)category - (category > SettingsCategory.Performance ? 1 : 0);
        // RunJobs makes the dispatcher handle the selection change, so the category's page is
        // built before the view is returned.
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    [AvaloniaFact]
    public async Task AnExportedThemeImportedAgainAppliesItsColours()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        IThemeService themes = world.Get<IThemeService>();
        ThemeFile current = themes.ExportCurrent("Моя тема");
        // The first colour role is given 0x12, 0x34, 0x56 in a copied dictionary, so the exported
        // theme itself is left unchanged.
        string role = current.Colors.Keys.First();
        RgbColor chosen = new(0x12, 0x34, 0x56);
        ThemeFile mine = current with { Colors = new Dictionary<string, RgbColor>(current.Colors) { [role] = chosen } };

        // The theme goes through the file format: exported to text, encoded as UTF-8 bytes and
        // parsed back against the base palette. Theme! assumes the parse succeeded.
        ThemeFileParseResult parsed = ThemeFiles.Parse(Encoding.UTF8.GetBytes(ThemeFiles.Export(mine)), ThemeService.BasePalette);
        try
        {
            await themes.SaveCustomThemeAsync(parsed.Theme!, CancellationToken.None);
            themes.ApplyCustomTheme(parsed.Theme!);

            Assert.Equal(chosen, AppearanceResources.Current(role));
            Assert.Equal("Моя тема", themes.CustomTheme!.Name);
        }
        finally
        {
            // Applying CurrentTheme again restores the palette for later tests, since
            // AppearanceResources holds the colours for the whole process.
            themes.ApplyTheme(themes.CurrentTheme);
        }
    }

    [AvaloniaFact]
    public async Task TheSupportReportIsAZipWithTheSettingsRedacted()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        ISettingsService store = world.Get<ISettingsService>();
        // A paste API token is put into the stored settings first, so the report can be checked
        // for it.
        await store.SaveAsync(await store.LoadAsync(CancellationToken.None) with { PasteApiToken = "paste-secret-123" }, CancellationToken.None);
        SettingsViewModel settings = world.Get<SettingsViewModel>();

        // The report takes two steps: the save command, then the confirm command, which the test
        // awaits.
        settings.SaveSupportReportCommand.Execute(null);
        await settings.ConfirmSupportReportCommand.ExecuteAsync(null);

        // Single expects exactly one zip in the reports folder under this world's root, and the
        // status text must contain its path.
        string report = Directory.GetFiles(Path.Combine(world.Paths.Root, "reports"), "*.zip").Single();
        Assert.Contains(report, settings.SupportStatusText);
        using ZipArchive zip = ZipFile.OpenRead(report);
        using StreamReader reader = new(zip.GetEntry("settings.json")!.Open());
        string saved = await reader.ReadToEndAsync();
        Assert.Contains(standIn.BaseUrl, saved);
        Assert.DoesNotContain("paste-secret-123", saved);
    }

    [AvaloniaFact]
    public async Task CheckingForUpdatesAgainstTheStandInReportsTheManifestUnverified()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        SettingsViewModel settings = world.Get<SettingsViewModel>();
        await settings.ActivateAsync(CancellationToken.None);

        // The test expects the status to contain the trusted-key phrase and no update to be marked
        // ready.
        await settings.CheckUpdatesCommand.ExecuteAsync(null);

        Assert.Contains("доверенным ключом", settings.UpdateStatus);
        Assert.False(settings.IsUpdateReady);
    }
}

/// <summary>The palette and the interface language are the whole process's: these run alone.</summary>
[Collection(nameof(LocTests))]
public sealed class AppearanceAndLanguageTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task ALightThemeChosenOnTheAppearancePageRecoloursTheWindowAndIsSaved()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        SettingsView view = await SettingsTests.OpenAsync(world, SettingsCategory.Appearance);
        // This is a local function, so each call reads the brush resource anew and sees a palette
        // swap.
        Color Background() => ((ISolidColorBrush)view.FindResource("Ft.Brush.Background.App")!).Color;
        Color dark = Background();
        string profile = Path.Combine(world.Paths.Root, "appearance", "profile.json");
        try
        {
            // The theme's index in BuiltinThemes.All is used as the combo box index, which relies
            // on the combo box listing themes in that order.
            view.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Name == "ThemeSelect").SelectedIndex =
                BuiltinThemes.All.ToList().FindIndex(theme => theme.Id == BuiltinThemes.Light);

            // The window background must now equal the Light palette's Background.App colour and
            // differ from the colour read before.
            RgbColor light = AppearanceResources.PaletteColors("Light")["Background.App"];
            Assert.NotEqual(dark, Background());
            Assert.Equal(Color.FromRgb(light.R, light.G, light.B), Background());
            // The choice is saved to appearance/profile.json under the world's root, and the wait
            // polls until that file holds the Light theme id.
            await AppWorld.UntilAsync(() => File.Exists(profile) && File.ReadAllText(profile).Contains(BuiltinThemes.Light));
        }
        finally
        {
            // Dark is applied back so later tests start from the palette read as dark above.
            world.Get<IThemeService>().ApplyTheme(FtThemeKind.Dark);
        }
    }

    [AvaloniaFact]
    public async Task WithEnglishSavedTheStartShowsEnglishText()
    {
        // The world is composed on a new data root, and English is saved before the main window is
        // made and the start runs, so the start reads that language.
        AppWorld world = await AppWorld.ComposeAsync(standIn, TestDataRoot.NewPaths());
        ISettingsService store = world.Get<ISettingsService>();
        await store.SaveAsync(await store.LoadAsync(CancellationToken.None) with { Language = Loc.English }, CancellationToken.None);
        try
        {
            MainWindow window = SyneNix.App.App.CreateMainWindow(world.Services);
            window.DataTemplates.Add(world.Get<DiViewLocator>());
            window.Show();
            await SyneNix.App.App.StartAsync(world.Host);
            await AppWorld.UntilAsync(() => window.GetVisualDescendants().OfType<AuthPage>().Any());

            // The sign-in page must show its heading in English.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Sign in to CalbeTia");
        }
        finally
        {
            // Russian is put back because Loc's language is shared by the whole process.
            Loc.Use(Loc.Russian);
        }
    }
}
