/*
 * Holds the caption shown under the loading indicator; it starts as a localized default and
 * callers may replace it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.States;

/// <summary>
/// Состояние загрузки: подпись под индикатором.
/// </summary>
public partial class LoadingStateViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string Message { get; set; } = Loc.T("Загружаем…");
}
