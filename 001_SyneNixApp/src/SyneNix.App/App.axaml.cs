using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SyneNix.App.Services;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Di;
using SyneNix.App.Services.Theming;
using SyneNix.App.ViewModels;
using SyneNix.App.ViewModels.Pages;
using SyneNix.Core.Composition;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Composition;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Presentation.Composition;
using SyneNix.Presentation.Navigation;
using SyneNix.Theming.Composition;

namespace SyneNix.App;

/// <summary>
/// Приложение лаунчера: хост со службами всех частей, главное окно из DI и первая страница —
/// приветствие, пока восстанавливается сохранённый вход, затем главная или страница входа.
/// </summary>
public partial class App : Application
{
    private IHost? _host;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var builder = Host.CreateApplicationBuilder(desktop.Args ?? []);
            ConfigureServices(builder.Services, builder.Configuration);
            _host = builder.Build();
            DataTemplates.Add(_host.Services.GetRequiredService<DiViewLocator>());
            desktop.MainWindow = CreateMainWindow(_host.Services);
            _ = StartAsync(_host);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Службы программы: все части, настроенные конфигурацией хоста.</summary>
    public static IServiceCollection ConfigureServices(IServiceCollection services, IConfiguration configuration) =>
        services.AddCore()
            .AddTheming()
            .AddPresentation()
            .AddInfrastructure(configuration)
            .AddAvaloniaHost();

    /// <summary>Главное окно на сохранённом языке: тексты окна и страниц переводятся, когда они строятся.</summary>
    public static MainWindow CreateMainWindow(IServiceProvider services)
    {
        Loc.Use(Loc.Resolve(Loc.ReadSavedChoice(services.GetRequiredService<AppPaths>().SettingsFile)));
        var window = services.GetRequiredService<MainWindow>();
        window.DataContext = services.GetRequiredService<MainWindowViewModel>();
        return window;
    }

    /// <summary>
    /// Запуск: фоновые службы хоста, сохранённое оформление, приветствие на время восстановления входа
    /// (с PIN-кодом, если он задан), затем главная страница или страница входа.
    /// </summary>
    public static async Task StartAsync(IHost host)
    {
        var services = host.Services;
        var navigation = services.GetRequiredService<INavigationService>();
        await navigation.NavigateToAsync<WelcomePageViewModel>(clearBackStack: true);
        await host.StartAsync();

        var settings = await services.GetRequiredService<ISettingsService>().LoadAsync(CancellationToken.None);
        services.GetRequiredService<AppearanceState>().Apply(settings);
        var themes = services.GetRequiredService<IThemeService>();
        themes.ApplyProfile(await themes.LoadProfileAsync(settings, CancellationToken.None));

        var restored = await services.GetRequiredService<IAccountSessionService>().TryRestoreAsync(CancellationToken.None);
        if (restored is { IsAuthenticated: true })
        {
            await navigation.NavigateToAsync<MainPageViewModel>(clearBackStack: true);
            return;
        }

        await navigation.NavigateToAsync<AuthPageViewModel>(clearBackStack: true);
        (services.GetRequiredService<MainWindowViewModel>().CurrentPage as AuthPageViewModel)?.ShowNotice(restored?.ErrorMessage);
    }

    /// <summary>После выхода из цикла окна останавливает хост и его фоновые службы.</summary>
    public void StopHostAfterDesktopExit()
    {
        if (_host is not null)
        {
            DesktopHostShutdown.StopAsync(_host, TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
    }
}
