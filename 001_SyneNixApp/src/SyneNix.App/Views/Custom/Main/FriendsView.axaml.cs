/*
 * Keeps the chat view pinned to its newest message by scrolling to the end whenever the message
 * list's items change.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;

namespace SyneNix.App.Views.Custom.Main;

public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        InitializeComponent();

        ChatMessagesList.ItemsView.CollectionChanged += ChatMessagesList_CollectionChanged;
    }

    private void ChatMessagesList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Background priority runs the scroll after higher-priority layout work, so the end offset
        // includes newly added messages.
        Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Background);
    }
}
