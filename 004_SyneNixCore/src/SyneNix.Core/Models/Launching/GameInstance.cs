/*
 * Immutable record of one game instance. Its play-time text turns whole minutes into hour and
 * minute labels, passed through the Loc.T and Loc.F templates.
 */
using SyneNix.Core.Localization;

namespace SyneNix.Core.Models.Launching;

public sealed record GameInstance(
    Guid Id,
    string Name,
    string MinecraftVersion,
    string Loader,
    string Directory,
    int TotalPlayMinutes,
    DateTimeOffset? LastPlayedAtUtc,
    string LastServer = "",
    string? LaunchVersionId = null)
{
    public string TotalPlayTimeText => FormatMinutes(TotalPlayMinutes);

    private static string FormatMinutes(int minutes)
    {
        // A zero or negative minute count gets the fixed zero label.
        if (minutes <= 0)
        {
            return Loc.T("0 мин");
        }

        var time = TimeSpan.FromMinutes(minutes);
        // TotalHours counts whole days too, while time.Minutes is only the 0–59 remainder. So 1500
        // minutes gives 25 hours and 0 minutes (hours-only label), and 125 minutes gives 2 and 5.
        var totalHours = (int)time.TotalHours;

        if (totalHours <= 0)
        {
            return Loc.F("{0} мин", time.Minutes);
        }

        return time.Minutes == 0
            ? Loc.F("{0} ч", totalHours)
            : Loc.F("{0} ч {1} мин", totalHours, time.Minutes);
    }
}
