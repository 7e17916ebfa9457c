/*
 * Supplies presentation pieces for the main area: an activation hook that child views implement, a
 * home view model that turns the selected profile, chosen mode and launcher options into display
 * text and flags, and a home view whose activation hook does nothing. The view model's properties
 * are computed on each read from the services and state it holds, and it creates its two launcher
 * sub-models once from factories passed to its constructor.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Localization;
using SyneNix.Core.Configuration;
using SyneNix.Core.Interfaces;
using SyneNix.Core.Runtime;
using SyneNix.Infrastructure.Security;
using SyneNix.Infrastructure.Settings;
using SyneNix.Infrastructure.Updates;
using Microsoft.Extensions.Logging;
using SelectOption = SyneNix.App.ViewModels.Controls.UiSelectOption;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Implemented by views that host a main child page; OnActivated is the notification point when
/// that view is shown.
/// </summary>
public interface IMainChildView
{
    void OnActivated();
}

public partial class ProfileHomeViewModel(LauncherServices coreServices,
      IBuildCompatibilityCoordinator buildCompatibilityCoordinator,
      IUpdateService updateService,
      INavigationService navigationService,
      IProfileSettingsResetService profileSettingsResetService,
      SubscriptionStatusViewModel subscriptionStatus,
      Func<UpDownLauncherViewModel> upDownFactory,
      Func<TextTypeLauncherViewModel> textTypeFactory, ILoggerFactory loggerFactory) : ObservableObject
{
    /// <summary>
    /// Read through the options service on each access, so it always reflects the service's current
    /// options.
    /// </summary>
    public LauncherOptions Options => coreServices.OptionsService.Current;
    public BuildCatalogService Catalog => coreServices.Catalog;
    public LauncherStatePathResolver Paths => coreServices.Paths;

    /// <summary>
    /// Without a selected profile this returns the localized "no profile" text.
    /// </summary>
    public string ProfileName => selectedProfile?.DisplayName ?? Loc.T("Профиль не выбран");
    /// <summary>
    /// With no profile both sides of the fallback give the same localized "no profile" text, so in
    /// that case this equals ProfileName.
    /// </summary>
    public string HomeHeadTitle => selectedProfile?.DisplayName ?? ProfileName;
    /// <summary>
    /// Both download texts switch only on whether a profile is selected; no build check result is
    /// consulted here.
    /// </summary>
    public string DownloadStateText => HasSelectedProfile ? Loc.T("Сборка обновлена") : Loc.T("Выберите сборку для начала");
    public string DownloadStateDescription => HasSelectedProfile ? Loc.T("Можно запускать игру") : Loc.T("Актуальность сборки появится после проверки");
    public string ModeText => SelectedMode?.Title ?? Loc.T("Не выбран");
    public string ModeDescription => SelectedMode?.Description ?? Loc.T("Выберите режим игры перед запуском");
    public string LockedPropertyTooltip => Loc.T("Недоступно для текущего режима запуска");

    /// <summary>
    /// True when at least one field is supported; an empty field list yields false.
    /// </summary>
    public bool ShowFields => fields.Any(field => field.IsSupported);
    /// <summary>
    /// Each factory runs once when the view model is constructed, so each instance keeps its own
    /// launcher sub-model for its lifetime.
    /// </summary>
    public UpDownLauncherViewModel UpDownLauncher { get; } = upDownFactory();
    public TextTypeLauncherViewModel TextTypeLauncher { get; } = textTypeFactory();
    public SubscriptionStatusViewModel SubscriptionStatus { get; } = subscriptionStatus;
    /// <summary>
    /// Counts local profiles in the current options on each read, so it changes as soon as the
    /// options service's current value changes.
    /// </summary>
    public bool HasLocalProfiles => coreServices.OptionsService.Current.LocalProfiles.Profiles.Count > 0;
    public bool HasSelectedProfile => selectedProfile is not null;
    public IProfileSettingsResetService ProfileSettingsResetService { get; } = profileSettingsResetService;
}

public partial class HomeView(ProfileHomeViewModel viewModel) : UserControl, IMainChildView
{
    public void OnActivated()
    {
    }
}
