/*
 * Tells whether a profile's latest launch was a server or a modpack.
 */
namespace SyneNix.App.ViewModels.Components.Profile;

public enum ProfileLatestLaunchType
{
    Server,
    Modpack
}
