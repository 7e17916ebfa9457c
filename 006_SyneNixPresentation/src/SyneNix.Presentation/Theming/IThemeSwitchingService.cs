using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.Presentation.Theming;

/// <summary>
/// Applies theme changes across the presentation shell.
/// </summary>
public interface IThemeSwitchingService
{
    /// <summary>
    /// Currently active theme identifier.
    /// </summary>
    string CurrentThemeId { get; }

    /// <summary>
    /// Switches active theme.
    /// </summary>
    /// <param name="themeId">
    /// Theme identifier.
    /// </param>
    Task SwitchThemeAsync(string themeId, CancellationToken cancellationToken);
}
