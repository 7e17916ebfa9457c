using CommunityToolkit.Mvvm.ComponentModel;

namespace SyneNix.Presentation.Mvvm;

/// <summary>
/// Base of every view-model: change notification, a busy flag and the error shown on the view.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// HasError is computed, so it needs its own change notification. A whitespace-only message
    /// counts as no error.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));
}
