#nullable enable
using Avalonia.Controls;
using System;

namespace SyneNix.App.Views.Custom.Main;

public partial class PlayView : UserControl
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        PageScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("PageScroll");
        PageGrid = nameScope?.Find<global::Avalonia.Controls.Grid>("PageGrid");
        HeroHost = nameScope?.Find<global::Avalonia.Controls.Panel>("HeroHost");
        PopularServers = nameScope?.Find<global::SyneNix.App.Views.Components.Servers.ServerPopularList>("PopularServers");
        SelectedBuildHero = nameScope?.Find<global::Avalonia.Controls.Panel>("SelectedBuildHero");
        HomeIllustration = nameScope?.Find<global::SyneNix.App.Views.Components.Instances.HomeIllustration>("HomeIllustration");
        SelectedBuildBadge = nameScope?.Find<global::Avalonia.Controls.Border>("SelectedBuildBadge");
        OpenHomeBuildButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenHomeBuildButton");
        ChangeHomeBuildButton = nameScope?.Find<global::Avalonia.Controls.Button>("ChangeHomeBuildButton");
        HomeBuildChoices = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("HomeBuildChoices");
        SelectedBuildName = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SelectedBuildName");
        SelectedBuildStatus = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SelectedBuildStatus");
        SelectedBuildError = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SelectedBuildError");
        SelectedBuildPlayButton = nameScope?.Find<global::Avalonia.Controls.Button>("SelectedBuildPlayButton");
        NoBuildHero = nameScope?.Find<global::SyneNix.App.Views.Components.States.EmptyPanel>("NoBuildHero");
        PopularStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PopularStatusText");
        RecentSection = nameScope?.Find<global::Avalonia.Controls.Grid>("RecentSection");
        OpenBuildsButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenBuildsButton");
        RecentScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("RecentScroll");
        RecentCards = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("RecentCards");
        RecentEmptyPanel = nameScope?.Find<global::SyneNix.App.Views.Components.States.EmptyPanel>("RecentEmptyPanel");
        SideColumn = nameScope?.Find<global::Avalonia.Controls.Grid>("SideColumn");
        FriendsSection = nameScope?.Find<global::Avalonia.Controls.Border>("FriendsSection");
        OpenFriendsButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenFriendsButton");
        FriendRequestsLink = nameScope?.Find<global::Avalonia.Controls.Button>("FriendRequestsLink");
        FriendsScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("FriendsScroll");
        FriendsEmptyPanel = nameScope?.Find<global::SyneNix.App.Views.Components.States.EmptyPanel>("FriendsEmptyPanel");
        FriendsUnavailablePanel = nameScope?.Find<global::SyneNix.App.Views.Components.States.EmptyPanel>("FriendsUnavailablePanel");
        QuickFriendBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("QuickFriendBox");
        QuickFriendButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickFriendButton");
        QuickFriendMessageText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("QuickFriendMessageText");
        FavoritesSection = nameScope?.Find<global::Avalonia.Controls.Border>("FavoritesSection");
        FavoriteServerList = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("FavoriteServerList");
        DownloadsSection = nameScope?.Find<global::Avalonia.Controls.Border>("DownloadsSection");
        HomeDownloadList = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("HomeDownloadList");
        QuickActionsSection = nameScope?.Find<global::Avalonia.Controls.Border>("QuickActionsSection");
        QuickBuildsButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickBuildsButton");
        QuickServersButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickServersButton");
        QuickCreateButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickCreateButton");
        QuickFriendsButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickFriendsButton");
        StatsSection = nameScope?.Find<global::Avalonia.Controls.Border>("StatsSection");
        StatsBuildCount = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatsBuildCount");
        StatsPlayTime = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatsPlayTime");
        EditHomeButton = nameScope?.Find<global::Avalonia.Controls.Button>("EditHomeButton");
        HomeEditorPanel = nameScope?.Find<global::Avalonia.Controls.Border>("HomeEditorPanel");
        HomeEditorList = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("HomeEditorList");
        ResetHomeButton = nameScope?.Find<global::Avalonia.Controls.Button>("ResetHomeButton");
        CancelHomeButton = nameScope?.Find<global::Avalonia.Controls.Button>("CancelHomeButton");
        SaveHomeButton = nameScope?.Find<global::Avalonia.Controls.Button>("SaveHomeButton");
    }

    private void OnPlayViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLayoutMode(e.NewSize);
    }

    private void OnPlayViewDataContextChanged(object? sender, EventArgs e)
    {
        WatchHomeLayout();
    }

    private void OnRecentScrollSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateRecentCards(e.NewSize.Width);
    }
}
