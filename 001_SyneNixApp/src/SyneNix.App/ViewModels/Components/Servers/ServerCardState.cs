/*
 * Names the states of a server card, with an Offline state that is separate from Failed.
 */
namespace SyneNix.App.ViewModels.Components.Servers;

public enum ServerCardState
{
    Unknown,
    Loading,
    Ready,
    Offline,
    Failed
}
