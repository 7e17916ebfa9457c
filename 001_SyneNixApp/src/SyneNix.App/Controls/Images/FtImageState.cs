/*
 * Lists the states an image control can be in, from automatic to loaded or failed.
 */
namespace SyneNix.App.Controls.Images;

public enum FtImageState
{
    Auto = 0,
    Empty = 1,
    Loading = 2,
    Loaded = 3,
    Failed = 4
}
