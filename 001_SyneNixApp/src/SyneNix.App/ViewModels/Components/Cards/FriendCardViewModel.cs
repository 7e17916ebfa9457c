/*
 * Card view model for a friend entry with a display name, presence text and a derived initial; its
 * open command forwards to a callback supplied by the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Cards;

public partial class FriendCardViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _presenceText = string.Empty;

    /// <summary>
    /// Takes the first character of the trimmed name and upper-cases it, so " xyz" gives "X"; a
    /// blank name gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(DisplayName) ? "?" : DisplayName.Trim()[..1].ToUpperInvariant();
    public Func<Task>? Open { get; init; }

    [RelayCommand]
    private Task OpenFriends()
    {
        // If no Open callback is set, the command completes at once.
        return Open?.Invoke() ?? Task.CompletedTask;
    }

    partial void OnDisplayNameChanged(string value)
    {
        OnPropertyChanged(nameof(Initial));
    }
}
