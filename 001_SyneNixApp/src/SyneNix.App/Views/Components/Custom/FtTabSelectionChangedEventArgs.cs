/*
 * Read-only event data for a selection change: the previously selected item, the newly selected
 * item and the new index, all set once in the constructor and never changed.
 */
using System;

namespace SyneNix.App.Views.Components.Custom;

/// <summary>
/// 标签选中变化事件参数。
/// </summary>
public sealed class FtTabSelectionChangedEventArgs : EventArgs
{
    public FtTabSelectionChangedEventArgs(object? oldItem, object? newItem, int selectedIndex)
    {
        OldItem = oldItem;
        NewItem = newItem;
        SelectedIndex = selectedIndex;
    }

    public object? OldItem { get; }
    public object? NewItem { get; }
    public int SelectedIndex { get; }
}
