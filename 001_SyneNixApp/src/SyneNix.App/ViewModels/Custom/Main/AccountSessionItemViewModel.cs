/*
 * Wraps one account session as a list row, copying its id, device, client type, current flag and
 * ToString text once at construction. Revoking is handed to the callback given by the owner, and
 * CanRevoke is false for the current session.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Models.Social;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class AccountSessionItemViewModel(AccountSession session, Func<AccountSessionItemViewModel, Task> revoke) : ObservableObject
{
    public Guid Id { get; } = session.Id;

    public string DeviceName { get; } = session.DeviceName;

    public string ClientType { get; } = session.ClientType;

    public bool IsCurrent { get; } = session.IsCurrent;

    public bool CanRevoke => !IsCurrent;

    public string DetailsText { get; } = session.ToString();

    [RelayCommand]
    private Task RevokeAsync()
    {
        return revoke(this);
    }
}
