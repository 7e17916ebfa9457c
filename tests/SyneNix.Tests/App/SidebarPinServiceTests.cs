/*
 * Checks SidebarPinService over a fresh data root as pins are added, moved, renamed and removed.
 * The Changed event must fire once per real change and not at all for operations that change
 * nothing. A second service on the same paths must then load the same pins in the same order.
 */
using SyneNix.App.Services.Sidebar;

namespace SyneNix.Tests.App;

public sealed class SidebarPinServiceTests
{
    [Fact]
    public async Task PinsSurviveARestartInTheirOrderAndEveryChangeIsAnnounced()
    {
        var paths = TestDataRoot.NewPaths();
        var service = new SidebarPinService(paths, null);
        await service.LoadAsync();
        var changes = 0;
        // The handler is attached after LoadAsync, so loading is not counted.
        service.Changed += (_, _) => changes++;

        await service.PinAsync(SidebarPinKind.Build, "6d1f5b0e-3c2a-4f53-9a0e-0f1e2d3c4b01", "SkyFactory 5");
        await service.PinAsync(SidebarPinKind.Server, "ft-minigames", "Мини-игры");
        await service.PinAsync(SidebarPinKind.Mod, "Modrinth:sodium", "Sodium");
        Assert.Equal(3, changes);

        // Sodium is third, at index 2; moving it by -2 puts it at index 0, ahead of the build.
        await service.MoveAsync(SidebarPinKind.Mod, "Modrinth:sodium", -2);
        Assert.Equal(4, changes);

        await service.RenameAsync(SidebarPinKind.Build, "6d1f5b0e-3c2a-4f53-9a0e-0f1e2d3c4b01", "SkyFactory 5 (копия)", CancellationToken.None);
        Assert.Equal(5, changes);

        await service.UnpinAsync(SidebarPinKind.Server, "ft-minigames");
        Assert.Equal(6, changes);

        // Без изменения события нет.
        await service.UnpinAsync(SidebarPinKind.Server, "ft-minigames");
        // Sodium is already at index 0, so moving it by -1 leaves the order as it is.
        await service.MoveAsync(SidebarPinKind.Mod, "Modrinth:sodium", -1);
        Assert.Equal(6, changes);

        SidebarPin[] expected =
        [
            new(SidebarPinKind.Mod, "Modrinth:sodium", "Sodium"),
            new(SidebarPinKind.Build, "6d1f5b0e-3c2a-4f53-9a0e-0f1e2d3c4b01", "SkyFactory 5 (копия)"),
        ];
        Assert.Equal(expected, service.Pins);
        Assert.False(service.IsPinned(SidebarPinKind.Server, "ft-minigames"));

        // A new service on the same paths reads back what the first one saved.
        var reopened = new SidebarPinService(paths, null);
        await reopened.LoadAsync();

        Assert.Equal(expected, reopened.Pins);
        Assert.True(reopened.IsPinned(SidebarPinKind.Mod, "Modrinth:sodium"));
    }
}
