/*
 * Fills an empty-state view model for design previews with fixed texts and two actions whose
 * RelayCommands do nothing when run.
 */
using CommunityToolkit.Mvvm.Input; using SyneNix.App.ViewModels.Components.States;
namespace SyneNix.App.DesignViewModels.Components.States;
 public sealed class DesignEmptyStateViewModel : EmptyStateViewModel { public DesignEmptyStateViewModel() { Configure("Пока ничего не выбрано", "Давайте найдём что-нибудь интересное для следующей игры.", "Посмотреть популярное", new RelayCommand(() => { }), "Подобрать по интересам", new RelayCommand(() => { })); } }
