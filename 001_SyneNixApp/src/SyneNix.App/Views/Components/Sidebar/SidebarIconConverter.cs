/*
 * Turns a sidebar icon kind into a vector geometry for binding. It maps the kind to a resource
 * key, then looks that key up in the running application's resources. Any miss along that chain
 * returns null rather than throwing, and conversion only goes one way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SyneNix.App.ViewModels.Components.Sidebar;

namespace SyneNix.App.Views.Components.Sidebar;

public sealed class SidebarIconConverter : IValueConverter
{
    /// <summary>Geometry resource keys per sidebar icon kind.
    /// Unmapped kinds resolve to null — the bound <c>Geometry</c> falls back to its markup default.</summary>
    private static readonly IReadOnlyDictionary<SidebarIconKind, string> ResourceKeys =
        new Dictionary<SidebarIconKind, string>
        {
            [SidebarIconKind.Play] = "Ft.Icon.Play",
            [SidebarIconKind.Settings] = "Ft.Icon.Settings",
            [SidebarIconKind.Globe] = "Ft.Icon.Globe",
            [SidebarIconKind.Package] = "Ft.Icon.Package",
            [SidebarIconKind.Cube] = "Ft.Icon.Cube",
            [SidebarIconKind.Server] = "Ft.Icon.Server",
            [SidebarIconKind.Star] = "Ft.Icon.Star",
            [SidebarIconKind.Friends] = "Ft.Icon.Profiles",
            [SidebarIconKind.Library] = "Ft.Icon.Library",
        };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Each condition short-circuits, so a value that is not a kind, a kind with no key, no
        // current application, a key with no resource, or a resource that is not a Geometry all
        // reach the null return.
        if (value is SidebarIconKind kind && ResourceKeys.TryGetValue(kind, out string? key)
            && Application.Current?.TryFindResource(key, out object? resource) == true
            && resource is Geometry geometry)
        {
            return geometry;
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
