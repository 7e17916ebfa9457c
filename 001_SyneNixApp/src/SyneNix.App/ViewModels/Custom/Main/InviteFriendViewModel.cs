using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Core.Models.Social;
using System;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Друг в списке приглашения: отметка, что ему уже отправлено.</summary>
public partial class InviteFriendViewModel(SocialFriend friend) : ObservableObject
{
	public Guid PlayerId { get; } = friend.PlayerId;
	public string DisplayName { get; } = friend.DisplayName;

	/// <summary>
	/// Observable so a row can switch to "invited" once an invite has been sent to this friend.
	/// </summary>
	[ObservableProperty] public partial bool IsInvited { get; set; }
}
