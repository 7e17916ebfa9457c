/*
 * Holds one home-page block's edit state: an observable visibility flag and size index, where each
 * change calls the callback given at construction. ToBlock turns this state back into a HomeBlock,
 * with the size index clamped and hiding overridden where the block can't be hidden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Core.Localization;
using SyneNix.Theming.Models;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Представляет элемент редактирования блока домашней страницы.
/// </summary>
public sealed partial class HomeBlockEditItem(
    string block,
    Action changed)
    : ObservableObject
{
    public string Block { get; } = block;

    public string Title => PlayViewModel.HomeBlockTitle(Block);

    public string ColumnText => HomeBlocks.IsSide(Block) ?
        Loc.T("Правая колонка") : Loc.T("Левая колонка");

    /// <summary>
    /// Only the "hero" block is locked; for it, ToBlock keeps the block shown even when IsShown is
    /// false.
    /// </summary>
    public bool CanHide => Block != "hero";

    public bool HasSize => HomeBlocks.HasSize(Block);

    public string ShowName => Loc.F("Показывать: {0}", Title);

    public string SizeName => Loc.F("Размер: {0}", Title);

    public string UpName => Loc.F("Выше: {0}", Title);

    public string DownName => Loc.F("Ниже: {0}", Title);

    public string DragName => Loc.F("Перетащить: {0}", Title);

    [ObservableProperty]
    public partial bool IsShown { get; set; } = true;

    [ObservableProperty]
    public partial int SizeIndex { get; set; } = 1;

    /// <summary>
    /// SizeIndex 5 clamps to 2 and -1 to 0, so only the first three HomeBlocks.Sizes entries are
    /// ever read.
    /// </summary>
    public HomeBlock ToBlock() =>
        new(
            Block,
            HomeBlocks.Sizes[
                Math.Clamp(SizeIndex, 0, 2)],
            IsShown || !CanHide);

    partial void OnIsShownChanged(bool value) => changed();

    partial void OnSizeIndexChanged(int value) => changed();
}
