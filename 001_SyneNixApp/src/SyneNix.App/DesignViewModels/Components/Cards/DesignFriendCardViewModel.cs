/*
 * Design-time friend card that fills a fixed display name and presence text for previews.
 */
using SyneNix.App.ViewModels.Components.Cards;

namespace SyneNix.App.DesignViewModels.Components.Cards;

public class DesignFriendCardViewModel : FriendCardViewModel
{
    public DesignFriendCardViewModel()
    {
        DisplayName = "DemoPlayer";
        PresenceText = "Текст для проверки";
    }
}
