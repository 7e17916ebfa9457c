/*
 * Names the states a mod card passes through while its data loads.
 */
namespace SyneNix.App.ViewModels.Components.Mods;

public enum ModCardState
{
    Unknown,
    Loading,
    Ready,
    Failed
}
