/*
 * Shows one server's details from the entry carried by a page request. ActivateAsync copies that
 * entry into Server, which fires OnServerChanged, then Fill rebuilds the facts, content lines,
 * tags, description, address and game summary from it and its optional catalog record. Flags
 * computed from collections or text are refreshed only by explicit change notifications. Pinning
 * uses an optional pin service whose Changed event re-evaluates the pin properties, and back
 * navigation uses the optional sidebar service.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Servers;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Catalog;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Страница конкретного сервера. Открывает лист сборки с её устройством, на потоке списка
/// не ходит в сеть вовсе. Чужое описание это враждебный ввод, длина у него ограничена.</summary>
public partial class ServerDetailsViewModel : PageViewModelBase, IBreadcrumbTitle
{
    /// <summary>
    /// Cap in characters; longer descriptions are cut to this length plus one ellipsis character,
    /// so 5000 characters become 4001.
    /// </summary>
    public const int MaxDescriptionLength = 4000;

    private readonly ServerPageRequest _request;
    private readonly ISidebarNavigationService? _pages;
    private readonly SidebarPinService? _pins;

    [ObservableProperty]
    public partial ServerCatalogItemViewModel? Server { get; private set; }

    [ObservableProperty]
    public partial string? FullDescription { get; private set; }

    [ObservableProperty]
    public partial string? Address { get; private set; }

    [ObservableProperty]
    public partial string? GameSummary { get; private set; }

    public ServerDetailsViewModel(
        ServerPageRequest request,
        ISidebarNavigationService? pages = null,
        SidebarPinService? pins = null)
    {
        _pins = pins;
        if (pins is not null)
        {
            // The handler ignores which pin changed and re-raises all three pin properties,
            // because the current server's pin state may have moved.
            pins.Changed += (_, _) => NotifyPinChanged();
        }

        _request = request;
        _pages = pages;
        Title = Loc.T("Сервер");
    }

    /// <summary>
    /// Chains to the main constructor with an empty request and no services, so CanPin is false and
    /// Back completes without navigating.
    /// </summary>
    protected ServerDetailsViewModel() : this(new ServerPageRequest())
    {
    }

    public ObservableCollection<BuildFactViewModel> Facts { get; } = [];

    public ObservableCollection<ServerContentLineViewModel> Content { get; } = [];

    public ObservableCollection<string> Tags { get; } = [];

    public string? BreadcrumbTitle => Server?.Name;

    public bool CanPin => _pins is not null && Server is not null;

    /// <summary>
    /// The entry's Id is the pin key, and a missing pin service counts as not pinned.
    /// </summary>
    public bool IsPinned => Server is { } entry && _pins?.IsPinned(SidebarPinKind.Server, entry.Id) == true;

    public string PinText => IsPinned ? Loc.T("Открепить") : Loc.T("Закрепить");

    [RelayCommand]
    private Task TogglePinAsync()
    {
        if (_pins is null || Server is not { } entry)
        {
            return Task.CompletedTask;
        }

        return _pins.ToggleAsync(SidebarPinKind.Server, entry.Id, entry.Name);
    }

    /// <summary>
    /// These properties are computed, so they change only when this raises them.
    /// </summary>
    private void NotifyPinChanged()
    {
        OnPropertyChanged(nameof(CanPin));
        OnPropertyChanged(nameof(IsPinned));
        OnPropertyChanged(nameof(PinText));
    }

    /// <summary>
    /// Online and offline get fixed labels; any other state falls back to the entry's own
    /// StatusText.
    /// </summary>
    public string StatusLabel => Server is null ? string.Empty
        : Server.IsOnline ? Loc.T("В сети")
        : Server.IsOffline ? Loc.T("Не в сети")
        : Server.StatusText;

    public bool HasServer => Server is not null;

    public bool IsMissing => Server is null;

    public bool HasContent => Content.Count > 0;

    public bool HasTags => Tags.Count > 0;

    public bool HasDescription => !string.IsNullOrWhiteSpace(this.FullDescription);

    public bool HasAddress => !string.IsNullOrWhiteSpace(this.Address);

    public override Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Setting Server first runs OnServerChanged, so the title and pin state are updated before
        // Fill reads the entry.
        Server = _request.Server;
        Fill();
        return Task.CompletedTask;
    }

    private void Fill()
    {
        // Everything is reset first, so activating again with no server leaves an empty page
        // instead of stale data.
        Facts.Clear();
        Content.Clear();
        Tags.Clear();
        this.FullDescription = null;
        this.Address = null;
        this.GameSummary = null;

        ServerCatalogItemViewModel? entry = Server;
        if (entry is null)
        {
            Notify();
            return;
        }

        ServerEntry? catalogEntry = entry.Entry;

        // The catalog record's description wins over the entry's own. Only text under the cap is
        // trimmed; a cut text keeps its whitespace.
        string? description = catalogEntry?.Description ?? entry.Description;
        this.FullDescription = string.IsNullOrWhiteSpace(description) ? null
            : description.Length > MaxDescriptionLength ? description[..MaxDescriptionLength] + "…" : description.Trim();

        this.Address = catalogEntry?.Address;

        Facts.Add(new BuildFactViewModel(Loc.T("Игроков"), entry.CountPlayers));
        // A ping fact is added only when the text holds at least one digit, so a ping text without
        // digits shows no latency row.
        if (entry.HasPing && entry.PingText.Any(char.IsDigit))
        {
            Facts.Add(new BuildFactViewModel(Loc.T("Задержка"), entry.PingText));
        }

        if (!string.IsNullOrWhiteSpace(catalogEntry?.Version))
        {
            Facts.Add(new BuildFactViewModel(Loc.T("Версия"), catalogEntry.Version));
        }

        // A missing rating or one of zero or less adds no fact.
        if (catalogEntry?.Rating is double rating && rating > 0)
        {
            Facts.Add(new BuildFactViewModel(Loc.T("Рейтинг"), rating.ToString("0.0", CultureInfo.CurrentCulture)));
        }

        if (catalogEntry is not null)
        {
            // Added whenever a catalog record exists, choosing between two labels by
            // RequiresFtAuth.
            Facts.Add(new BuildFactViewModel(Loc.T("Вход"), catalogEntry.RequiresFtAuth ? Loc.T("аккаунт CalbeTia") : Loc.T("любой")));
        }

        if (entry.Game is { } game)
        {
            // The loader version is appended with a space only when it is not blank, otherwise the
            // loader name stands alone.
            this.GameSummary = Loc.F("Minecraft {0} · {1}", game.MinecraftVersion,
                string.IsNullOrWhiteSpace(game.LoaderVersion) ? game.Loader : game.Loader + " " + game.LoaderVersion);

            // At most the first 200 content items become lines.
            foreach (ServerGameContent content in game.Content.Take(200))
            {
                Content.Add(new ServerContentLineViewModel(content));
            }
        }

        // A missing tag list counts as empty; blank tags are skipped before the cap of 20 is
        // applied.
        foreach (string tag in (catalogEntry?.Tags ?? []).Where(tag => !string.IsNullOrWhiteSpace(tag)).Take(20))
        {
            Tags.Add(tag);
        }

        // Content, Tags and the text properties were refilled directly, so the flags derived from
        // them must be raised here.
        Notify();
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(HasContent));
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(HasDescription));
        OnPropertyChanged(nameof(HasAddress));
    }

    /// <summary>Без History.GoBackAsync, у панели свой verb и своя история, и это ломало бы оба учёта.</summary>
    [RelayCommand]
    private Task BackAsync()
    {
        // Without a navigation service this completes and nothing happens.
        return _pages?.NavigateAsync("servers") ?? Task.CompletedTask;
    }

    /// <summary>
    /// Hook called by the toolkit-generated Server setter when the value changes; it raises every
    /// property derived from Server and falls back to the default title when the value is null.
    /// </summary>
    partial void OnServerChanged(ServerCatalogItemViewModel? value)
    {
        OnPropertyChanged(nameof(BreadcrumbTitle));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(HasServer));
        OnPropertyChanged(nameof(IsMissing));
        NotifyPinChanged();
        Title = value?.Name ?? Loc.T("Сервер");
    }
}

/// <summary>
/// Turns one server content item into a display name and a joined detail line.
/// </summary>
public sealed class ServerContentLineViewModel
{
    public ServerContentLineViewModel(ServerGameContent content)
    {
        // Falls back to ContentKey when the display name is blank.
        this.Name = string.IsNullOrWhiteSpace(content.DisplayName) ? content.ContentKey : content.DisplayName;
        // Parts that are null drop out before joining, so a required, available mod with version
        // 1.2 and no access ticket gives three parts: the type label, the required label and
        // "1.2". Unknown types appear as given.
        this.Details = string.Join(" · ", new[]
        {
            content.Type switch
            {
                "modpack" => Loc.T("сборка модов"),
                "mod" => Loc.T("мод"),
                "resourcepack" => Loc.T("набор ресурсов"),
                "assembly" => Loc.T("компонент"),
                _ => content.Type,
            },
            content.Required ? Loc.T("обязательно") : Loc.T("по желанию"),
            string.IsNullOrWhiteSpace(content.Version) ? null : content.Version,
            content.RequiresDownloadTicket ? Loc.T("нужен доступ") : null,
            content.Available ? null : Loc.T("снят с публикации"),
        }.Where(part => part is not null));
    }

    public string Name { get; }

    public string Details { get; }
}
