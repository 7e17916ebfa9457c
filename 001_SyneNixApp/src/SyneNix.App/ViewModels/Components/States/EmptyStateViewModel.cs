using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.States;

/// <summary>
/// Пустое состояние списка: заголовок, пояснение и до двух действий.
/// </summary>
public partial class EmptyStateViewModel : ViewModelBase
{
    /// <summary>
    /// The default title is localized once, when the instance is created.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; private set; } = Loc.T("Здесь пока пусто");

    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;

    /// <summary>
    /// The visibility flags need both text and command, so each of the four properties raises its
    /// flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrimaryActionVisible))]
    public partial string? PrimaryActionText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrimaryActionVisible))]
    public partial ICommand? PrimaryActionCommand { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSecondaryActionVisible))]
    public partial string? SecondaryActionText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSecondaryActionVisible))]
    public partial ICommand? SecondaryActionCommand { get; private set; }

    /// <summary>Основное действие показывается, только когда у него есть и текст, и команда.</summary>
    public bool IsPrimaryActionVisible =>
        PrimaryActionCommand is not null && !string.IsNullOrWhiteSpace(PrimaryActionText);

    /// <summary>Дополнительное действие показывается, только когда у него есть и текст, и команда.</summary>
    public bool IsSecondaryActionVisible =>
        SecondaryActionCommand is not null && !string.IsNullOrWhiteSpace(SecondaryActionText);

    /// <summary>
    /// Задаёт содержимое пустого состояния целиком; не переданные действия скрываются.
    /// </summary>
    public void Configure(
        string title,
        string description,
        string? primaryText = null,
        ICommand? primaryCommand = null,
        string? secondaryText = null,
        ICommand? secondaryCommand = null)
    {
        // Only the title is required. A null description becomes empty.
        ArgumentNullException.ThrowIfNull(title);

        Title = title;
        Description = description ?? string.Empty;
        // All four action values are overwritten on every call, so an action left out hides the
        // one shown before.
        PrimaryActionText = primaryText;
        PrimaryActionCommand = primaryCommand;
        SecondaryActionText = secondaryText;
        SecondaryActionCommand = secondaryCommand;
    }
}
