/*
 * Gives design previews an error state with a fixed title and message, plus a retry command that
 * does nothing.
 */
using CommunityToolkit.Mvvm.Input; using SyneNix.App.ViewModels.Components.States;
namespace SyneNix.App.DesignViewModels.Components.States;
public sealed class DesignErrorStateViewModel : ErrorStateViewModel { public DesignErrorStateViewModel() { Title = "Не получилось загрузить данные"; Message = "Проверьте подключение к интернету и попробуйте ещё раз."; RetryCommand = new RelayCommand(() => { }); } }
