using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.DesignViewModels.Components.Cards;
using SyneNix.App.DesignViewModels.Components.Servers;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
namespace SyneNix.App.DesignViewModels.Custom.Main;
public class DesignPlayViewModel : PlayViewModel {
    /// <summary>
    /// Three recent launches with fixed playtimes and dates counted back from the current time,
    /// plus three identical friend cards.
    /// </summary>
    public DesignPlayViewModel() {
        ServerPopularList = new DesignServerPopularListViewModel();
        RecentLaunches.Add(Sample("Выживание с друзьями", "fabric", "1.21.1", 754, 0));
        RecentLaunches.Add(Sample("Техно-сборка", "neoforge", "1.21.1", 2310, 1));
        // The server flag swaps the name-based path for a shared server path.
        RecentLaunches.Add(Sample("CalbeTia SMP", "fabric", "1.21.1", 95, 3, true));
        FriendCards.Add(new DesignFriendCardViewModel()); FriendCards.Add(new DesignFriendCardViewModel()); FriendCards.Add(new DesignFriendCardViewModel());
    }
    /// <summary>
    /// Each sample gets a new Guid, so ids change on every construction. All callbacks complete
    /// immediately.
    /// </summary>
    private static InstanceItemViewModel Sample(string name, string loader, string version, int minutes, int daysAgo, bool server = false)
        => new(new GameInstanceProfile(new GameInstance(Guid.NewGuid(), name, version, loader, server ? "design/ft-server-smp" : "design/" + name, minutes, DateTimeOffset.Now.AddDays(-daysAgo)), new InstanceRuntimeSettings(), [], new Dictionary<string,string>()), (_, _) => Task.CompletedTask, _ => Task.CompletedTask, _ => Task.CompletedTask);
}
