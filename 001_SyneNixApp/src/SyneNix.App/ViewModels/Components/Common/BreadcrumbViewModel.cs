/*
 * Builds view state for one breadcrumb entry from a title, a current-entry flag and an optional
 * async open action. The current entry is neither clickable nor followed by a separator. Earlier
 * entries are clickable only when an action was supplied; otherwise they render as plain text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Common;

public sealed record BreadcrumbDefinition(string Title, Func<CancellationToken, Task>? OpenAction = null);

public sealed partial class BreadcrumbItemViewModel : ViewModelBase
{
    private readonly Func<CancellationToken, Task>? _openAction;

    public BreadcrumbItemViewModel(string title, bool isCurrent, Func<CancellationToken, Task>? openAction = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Title = title;
        IsCurrent = isCurrent;
        _openAction = openAction;
    }

    public string Title { get; }
    public bool IsCurrent { get; }
    public bool IsPrevious => !IsCurrent;
    public bool IsClickable => !IsCurrent && _openAction is not null;
    public bool IsPlainText => !IsCurrent && _openAction is null;
    public bool ShowSeparator => !IsCurrent;

    /// <summary>
    /// The generated command is enabled only while IsClickable holds. With no action, the command
    /// completes at once.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsClickable))]
    private Task OpenAsync(CancellationToken cancellationToken) => _openAction?.Invoke(cancellationToken) ?? Task.CompletedTask;
}
