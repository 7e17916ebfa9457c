/*
 * Design-time auth page model that fills the title, status, refresh and provider labels, a
 * two-item provider list and a registration link with fixed sample values.
 */
using System.Collections.ObjectModel;
using SyneNix.App.ViewModels.Pages;

namespace SyneNix.App.DesignViewModels.Pages;

public sealed class DesignAuthPageViewModel : AuthPageViewModel
{
    public DesignAuthPageViewModel()
    {
        Title = "Вход в CalbeTia";
        StatusText = "Готово. Доступно провайдеров: 2";
        RefreshLabel = "Обновить";
        ProvidersTitle = "Доступные провайдеры";
        AvailableAuthProviders = new ObservableCollection<string>(["CalbeTia ID", "Microsoft"]);
        RegistrationUrl = "https://launcher.example/register";
    }
}
