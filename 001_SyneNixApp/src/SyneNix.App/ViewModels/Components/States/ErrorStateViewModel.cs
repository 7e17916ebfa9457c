using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.States;

/// <summary>
/// Состояние ошибки: заголовок, понятное игроку сообщение и необязательный повтор.
/// </summary>
public partial class ErrorStateViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string Title { get; set; } = Loc.T("Не удалось загрузить список");

    [ObservableProperty]
    public partial string Message { get; set; } = string.Empty;

    /// <summary>
    /// NotifyPropertyChangedFor makes the view re-read CanRetry whenever a retry command is set or
    /// removed, so the button's visibility follows the command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    public partial ICommand? RetryCommand { get; set; }

    public string RetryText { get; } = Loc.T("Повторить");

    /// <summary>Кнопка повтора показывается, только если повтор задан.</summary>
    public bool CanRetry => RetryCommand is not null;
}
