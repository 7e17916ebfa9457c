using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Theming.Models;

namespace SyneNix.App.Views.Custom.Main;

/// <summary>
/// Play: the instance hero with the recent-instance shelf, and the side groups
/// (friends, favorites, downloads, quick actions, stats) beside it on wide
/// windows or below it on narrower ones.
/// </summary>
public partial class PlayView : UserControl
{
    public const double WideMinContentWidth = 1100;
    private const double PageMarginVertical = 40;
    private const double HeroMaxStackedHeight = 420;
    private const double StackedHeroMinHeight = 280;
    private const double RecentChromeHeight = 64;
    private const double RecentCardMinHeight = 150;
    private const double RecentCardMaxHeight = 220;
    private const double StackedFriendsHeight = 320;
    private bool? _wide;
    private PlayViewModel? _viewModel;
    private HomeBlockEditItem? _dragged;

    public PlayView()
    {
        InitializeComponent();
        PageScroll.SizeChanged += (_, e) => UpdateLayoutMode(e.NewSize);
        DataContextChanged += (_, _) => WatchHomeLayout();
        // Tunnel handlers run before the list items' own handlers. This lets a press on a drag
        // handle be claimed first.
        HomeEditorList.AddHandler(PointerPressedEvent, OnEditorPointerPressed, RoutingStrategies.Tunnel);
        HomeEditorList.AddHandler(PointerReleasedEvent, OnEditorPointerReleased, RoutingStrategies.Tunnel);
        RecentScroll.SizeChanged += (_, e) => UpdateRecentCards(e.NewSize.Width);
        // Any button in the build flyout closes it; a build's button also
        // makes that build the home build.
        if (ChangeHomeBuildButton.Flyout is Flyout flyout && flyout.Content is Control flyoutContent)
        {
            flyoutContent.AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is Button { DataContext: InstanceItemViewModel build }
                    && DataContext is PlayViewModel play)
                    play.ChooseHomeBuildCommand.Execute(build);
                flyout.Hide();
            });
        }
    }

    /// "wide" (hero beside the side column) or "stacked".
    public string LayoutMode => _wide != false ? "wide" : "stacked";

    // Fit the recent cards to the width the shelf actually got: the card
    // height follows the width of one column, within fixed bounds.
    private void UpdateRecentCards(double visibleWidth)
    {
        if (visibleWidth <= 0) return;
        RecentCards.Width = Math.Max(RecentCards.MinWidth, visibleWidth);
        var columns = _viewModel?.RecentCardCount ?? 4;
        // Card height is 0.6 of one column's width, with 12 between columns, rounded and clamped
        // to 150..220. For example, width 1400 with 4 columns gives (1400 - 36) / 4 * 0.6 = 204.6,
        // so 205; width 1000 gives 144.6, clamped to 150.
        var size = Math.Round(Math.Clamp((RecentCards.Width - (columns - 1) * 12) / columns * 0.6, RecentCardMinHeight, RecentCardMaxHeight));
        // A change under 1 is ignored. Changing the height re-runs the page layout, which can
        // resize the shelf again, so tiny changes would keep that going.
        if (Math.Abs(size - RecentCards.Height) < 1) return;
        RecentCards.Height = size;
        RecentEmptyPanel.Height = size;
        // The page heights below depend on RecentBlockHeight, so they must be recomputed after the
        // cards change height.
        UpdateLayoutMode(PageScroll.Bounds.Size);
    }

    private void OnEditorPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual visual
            || visual.FindAncestorOfType<Border>(true) is not { } handle
            || !handle.Classes.Contains("ft-home-drag-handle")
            || handle.DataContext is not HomeBlockEditItem block)
            return;
        _dragged = block;
        // With the pointer captured, the release still reaches the list when it happens outside
        // it.
        e.Pointer.Capture(HomeEditorList);
        e.Handled = true;
    }

    private void OnEditorPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release that did not start on a drag handle, or one with no view model, is ignored.
        if (_dragged is not { } block || _viewModel is null) return;
        _dragged = null;
        e.Pointer.Capture(null);
        var pointerY = e.GetPosition(HomeEditorList).Y;
        var target = _viewModel.HomeEditor.IndexOf(block);
        foreach (var container in HomeEditorList.GetRealizedContainers())
        {
            // TranslatePoint can return null; Bounds.Top is then used as the row's top.
            var top = container.TranslatePoint(new Point(), HomeEditorList)?.Y ?? container.Bounds.Top;
            var index = HomeEditorList.IndexFromContainer(container);
            // The target is the row under the pointer. Above the first row it is 0, and below the
            // last row it is the last index. Otherwise the block keeps its current index.
            if ((pointerY >= top && pointerY < top + container.Bounds.Height) || (index == 0 && pointerY < top)) target = index;
            else if (pointerY >= top + container.Bounds.Height && index == _viewModel.HomeEditor.Count - 1) target = index;
        }
        _viewModel.MoveHomeBlockTo(block, target);
        e.Handled = true;
    }

    private void WatchHomeLayout()
    {
        // Detach from the previous view model so it stops driving this view.
        if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = DataContext as PlayViewModel;
        if (_viewModel is not null) _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlayViewModel.IsEditingHome))
        {
            // The wider right margin while editing also narrows the content width used for the
            // wide check, so entering edit mode can switch the page to stacked.
            PageGrid.Margin = _viewModel?.IsEditingHome == true ? new Thickness(24, 20, 436, 20) : new Thickness(24, 20);
            UpdateLayoutMode(PageScroll.Bounds.Size);
            return;
        }
        if (e.PropertyName != nameof(PlayViewModel.HomeLayout)) return;
        UpdateRecentCards(RecentScroll.Bounds.Width);
        UpdateLayoutMode(PageScroll.Bounds.Size);
    }

    // Rows follow the saved block order; the side column sits beside the
    // hero when wide and below it otherwise.
    private void ArrangeBlocks(bool wide)
    {
        var layout = _viewModel?.HomeLayout ?? HomeBlocks.Default;
        // Recent comes first when hero's position is not before it. Rows are then recent 0, hero
        // 1, status 2; otherwise they are hero 0, status 1, recent 2.
        var recentFirst = HomeBlocks.Position(layout, "hero") >= HomeBlocks.Position(layout, "recent");
        var heroRow = recentFirst ? 1 : 0;
        var statusRow = recentFirst ? 2 : 1;
        var recentRow = recentFirst ? 0 : 2;
        Grid.SetRow(HeroHost, heroRow);
        Grid.SetRow(PopularStatusText, statusRow);
        Grid.SetRow(RecentSection, recentRow);
        RecentSection.Margin = recentFirst ? new Thickness(0, 0, 0, 18) : new Thickness(0, 18, 0, 0);

        var heroSize = wide ? "*" : "Auto";
        var outer = recentFirst ? $"Auto,{heroSize},Auto" : $"{heroSize},Auto,Auto";
        var blocks = new Dictionary<Control, string>
        {
            [FriendsSection] = "friends", [FavoritesSection] = "favorites",
            [DownloadsSection] = "downloads", [QuickActionsSection] = "quickActions",
            [StatsSection] = "stats",
        };
        var ordered = blocks.Keys.OrderBy(control => HomeBlocks.Position(layout, blocks[control])).ToList();
        var position = 0;
        for (var index = 0; index < ordered.Count; index++)
        {
            var control = ordered[index];
            Grid.SetRow(control, index);
            control.Margin = position == 0 ? new Thickness() : new Thickness(0, 14, 0, 0);
            // position counts visible blocks, so the first visible block gets no top gap even when
            // hidden blocks come before it.
            if (control.IsVisible) position++;
        }

        var friendsRow = ordered.IndexOf(FriendsSection);
        // The friends row takes the spare height. When no block is visible, row 0 takes it
        // instead.
        SideColumn.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Range(0, ordered.Count).Select(index =>
            index == friendsRow ? "*" : (index == 0 && position == 0 ? "*" : "Auto"))));
        var sideVisible = ordered.Any(control => control.IsVisible);
        if (wide)
        {
            // The side column is 320 wide after a 20 gap, and both collapse to 0 when no side
            // block is visible.
            PageGrid.ColumnDefinitions = new ColumnDefinitions(sideVisible ? "*,20,320" : "*,0,0");
            PageGrid.RowDefinitions = new RowDefinitions($"{outer},Auto");
            Grid.SetRow(SideColumn, 0); Grid.SetColumn(SideColumn, 2); Grid.SetRowSpan(SideColumn, 3);
            SideColumn.Margin = new Thickness();
            // NaN lets friends fill its star row when wide. Stacked uses a fixed height instead.
            FriendsSection.Height = double.NaN;
            Grid.SetRow(EditHomeButton, 3);
        }
        else
        {
            PageGrid.ColumnDefinitions = new ColumnDefinitions("*,0,0");
            PageGrid.RowDefinitions = new RowDefinitions($"{outer},Auto,Auto");
            Grid.SetRow(SideColumn, 3); Grid.SetColumn(SideColumn, 0); Grid.SetRowSpan(SideColumn, 1);
            SideColumn.Margin = new Thickness(0, sideVisible ? 18 : 0, 0, 0);
            FriendsSection.Height = StackedFriendsHeight;
            Grid.SetRow(EditHomeButton, 4);
        }
    }

    private void UpdateLayoutMode(Size viewport)
    {
        // A size of zero, as before the first layout, is ignored.
        if (viewport.Width <= 0 || viewport.Height <= 0) return;

        // Wide once the content area (the viewport less the page margins)
        // reaches the minimum width; narrower stacks the side groups below
        // the hero.
        var wide = viewport.Width - PageGrid.Margin.Left - PageGrid.Margin.Right >= WideMinContentWidth;

        if (_wide != wide)
        {
            _wide = wide;
            Classes.Set("ft-play-wide", wide);
            Classes.Set("ft-play-stacked", !wide);
        }
        ArrangeBlocks(wide);

        var pageContentHeight = viewport.Height - PageMarginVertical;
        // Wide lets the hero stretch and keeps the page at least as tall as
        // the hero's minimum plus the recent shelf. Stacked sizes the hero to
        // what the shelf leaves, within fixed bounds.
        if (wide)
        {
            HeroHost.Height = double.NaN;
            // For example, viewport height 700 leaves 660. The hero minimum 300 plus a shelf of 64
            // + 150 is 514, so the page is 660.
            PageGrid.Height = Math.Max(pageContentHeight, HeroMinHeight + RecentBlockHeight);
        }
        else
        {
            // For example, 660 - 214 = 446, which is clamped to 420.
            HeroHost.Height = Math.Clamp(pageContentHeight - RecentBlockHeight, StackedHeroMinHeight, HeroMaxStackedHeight);
            PageGrid.Height = double.NaN;
        }
    }

    /// The shelf's full height, 0 when it is hidden; the card height is set
    /// by UpdateRecentCards.
    private double RecentBlockHeight => RecentSection.IsVisible ? RecentChromeHeight + RecentCards.Height : 0;

    /// The hero's minimum height from the view model, 300 without one.
    private double HeroMinHeight => _viewModel?.HeroMinHeight ?? 300;
}
