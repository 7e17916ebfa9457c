namespace SyneNix.App.Views.Custom.Main;

using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using SyneNix.App.ViewModels.Custom.Main;

/// <summary>Карточка сервера: хедер в стиле баннера лаунчера, плитки фактов, состав сборки и описание.</summary>
public partial class ServerDetailsView : UserControl
{
    /// <summary>Создаёт вид.</summary>
    public ServerDetailsView() =>
        this.InitializeComponent();

    /// <summary>Копирует адрес сервера в буфер обмена.</summary>
    private async void OnCopyAddressClick(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless the view model is bound, the address is non-empty, and the
        // view is attached to a top level with a clipboard.
        if (this.DataContext is ServerDetailsViewModel server &&
            !string.IsNullOrEmpty(server.Address) &&
            TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            // Only the address text is copied.
            await clipboard.SetTextAsync(server.Address);
        }
    }
}
