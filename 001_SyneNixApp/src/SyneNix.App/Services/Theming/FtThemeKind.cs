/*
 * Lists the eight theme kinds, from Dark and Light through to Workshop.
 */
namespace SyneNix.App.Services.Theming;

public enum FtThemeKind
{
    Dark,
    Light,
    Retro,
    HighContrast,
    Minimal,
    Pixel,
    Showcase,
    Workshop
}
