/*
 * Handles two inputs for the sidebar: a context request on a pinned nav button opens a menu wired
 * to that item's move and unpin commands, and a press on empty background opens a closed sidebar
 * through its view model.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SyneNix.Core.Localization;
using SyneNix.App.ViewModels.Components.Sidebar;

namespace SyneNix.App.Views.Components.Sidebar;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
    }

    private void OnNavItemContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Only pinned items get the menu; other buttons return without setting Handled, so their
        // default context handling still applies.
        if (sender is not Button { DataContext: SidebarItemViewModel item } || !item.IsPin)
            return;

        var menu = new ContextMenu();
        menu.ItemsSource = new List<MenuItem>
        {
            new() { Header = Loc.T("Выше"), Command = item.MoveUpCommand },
            new() { Header = Loc.T("Ниже"), Command = item.MoveDownCommand },
            new() { Header = Loc.T("Открепить"), Command = item.UnpinCommand }
        };

        menu.Open((Control)sender);
        e.Handled = true;
    }

    private void OnSidebarBackgroundPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not SidebarViewModel { IsOpen: false } viewModel || e.Source is not Visual visual)
            return;

        // Presses on or inside a button are left to that button, so clicking a nav item doesn't
        // also open the sidebar.
        if (visual is Button || visual.FindAncestorOfType<Button>() is not null)
            return;

        viewModel.OpenCommand.Execute(null);
        e.Handled = true;
    }
}
