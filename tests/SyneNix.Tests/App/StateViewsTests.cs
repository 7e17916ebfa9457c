/*
 * Shows EmptyState with its design view model and checks three things: the view model's texts
 * appear, every button is visible, and every resource key the view's XAML names is found in the
 * application's resources.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SyneNix.App.DesignViewModels.Components.States;
using SyneNix.App.Views.Components.States;

namespace SyneNix.Tests.App;

public sealed class StateViewsTests
{
    [AvaloniaFact]
    public void TheEmptyStateShowsItsViewModelWithTheSharedResources()
    {
        DesignEmptyStateViewModel model = new();
        Window window = new() { Content = new EmptyState { DataContext = model } };
        window.Show();

        string[] texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? string.Empty).ToArray();
        Assert.Contains(model.Title, texts);
        Assert.Contains(model.Description, texts);
        Assert.All(window.GetLogicalDescendants().OfType<Button>(), button => Assert.True(button.IsVisible));
        // The path is relative to the folder that holds SyneNix.slnx.
        Assert.Empty(MissingResources("001_SyneNixApp/src/SyneNix.App/Views/Components/States/EmptyState.axaml"));
    }

    /// <summary>The resource keys a view's XAML names that the application's resources do not hold.</summary>
    internal static IEnumerable<string> MissingResources(string viewPath)
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder until it reaches a folder containing
        // SyneNix.slnx.
        while (!File.Exists(Path.Combine(root, "SyneNix.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        string xaml = File.ReadAllText(Path.Combine(root, viewPath));
        // Captures the key after DynamicResource or StaticResource, up to a space or closing
        // brace; for example, {StaticResource Ft.Brush.Background.App} gives
        // Ft.Brush.Background.App. Each key is checked once, and the query runs only when
        // enumerated.
        return Regex.Matches(xaml, @"\{(?:Dynamic|Static)Resource\s+([^}\s]+)\}")
            .Select(match => match.Groups[1].Value)
            .Distinct()
            .Where(key => !Application.Current!.TryFindResource(key, out _));
    }
}
