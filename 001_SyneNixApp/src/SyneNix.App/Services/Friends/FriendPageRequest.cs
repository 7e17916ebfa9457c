using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Services.Friends;

/// <summary>
/// Друг для страницы на маршруте "friend".
/// </summary>
public sealed class FriendPageRequest
{
    public const string Route = "friend";

    public FriendItemViewModel? Friend { get; private set; }

    public void Set(FriendItemViewModel friend)
    {
        Friend = friend;
    }
}
