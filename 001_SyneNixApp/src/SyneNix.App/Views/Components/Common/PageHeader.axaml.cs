using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using SyneNix.App.ViewModels.Components.Common;

namespace SyneNix.App.Views.Components.Common;

/// <summary>
/// Верхняя панель страницы.
/// </summary>
public partial class PageHeader : UserControl
{
    /// <summary>
    /// Текущая ViewModel верхней панели, на события которой подписан контрол.
    /// </summary>
    private PageHeaderViewModel? _subscribedViewModel;

    /// <summary>
    /// Создаёт контрол верхней панели и подключает жизненный цикл подписок на ViewModel.
    /// </summary>
    public PageHeader()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Subscriptions live only while the control is in the visual tree, so a detached header is
        // not reached from the ViewModel's event.
        AttachedToVisualTree += (_, _) => SubscribeToViewModel();
        DetachedFromVisualTree += (_, _) => UnsubscribeFromViewModel();
    }

    /// <summary>
    /// Обрабатывает смену DataContext и переподписывает контрол на актуальную ViewModel.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs eventArgs)
    {
        // Drop the handler from the previous ViewModel first, so it can no longer move focus here
        // and the field points at the new one.
        UnsubscribeFromViewModel();
        SubscribeToViewModel();
    }

    /// <summary>
    /// Подписывает контрол на события текущей ViewModel верхней панели.
    /// </summary>
    private void SubscribeToViewModel()
    {
        // The same-instance check prevents attaching the handler twice when the control is
        // re-attached, which would focus and select twice per request.
        if (DataContext is not PageHeaderViewModel viewModel
            || ReferenceEquals(_subscribedViewModel, viewModel))
        {
            return;
        }

        _subscribedViewModel = viewModel;
        viewModel.SearchFocusRequested += OnSearchFocusRequested;
    }

    /// <summary>
    /// Снимает подписки контрола с ранее активной ViewModel верхней панели.
    /// </summary>
    private void UnsubscribeFromViewModel()
    {
        if (_subscribedViewModel is null)
        {
            return;
        }

        _subscribedViewModel.SearchFocusRequested -= OnSearchFocusRequested;
        _subscribedViewModel = null;
    }

    /// <summary>
    /// Открывает список подсказок, когда пользователь переходит в строку поиска.
    /// </summary>
    private void OnSearchGotFocus(object? sender, FocusChangedEventArgs eventArgs)
    {
        if (DataContext is PageHeaderViewModel viewModel)
        {
            viewModel.OpenSearchSuggestions();
        }
    }

    /// <summary>
    /// Переводит фокус в строку поиска по сообщению из ViewModel.
    /// </summary>
    private void OnSearchFocusRequested(object? sender, EventArgs eventArgs)
    {
        SearchTextBox.Focus();
        // Selecting the existing text lets new typing replace the previous query.
        SearchTextBox.SelectAll();
    }

    /// <summary>
    /// Подтверждает поиск по Enter внутри строки верхней панели.
    /// </summary>
    private async void OnSearchKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Enter
            || DataContext is not PageHeaderViewModel viewModel)
        {
            return;
        }

        // Marked handled before the await, while routing is still in progress, so Enter does not
        // bubble further.
        eventArgs.Handled = true;
        await viewModel.SubmitSearchCommand.ExecuteAsync(null);
    }
}
