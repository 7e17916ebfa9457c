/*
 * Builds a catalog mod page in two stages: ActivateAsync first fills facts, categories and the
 * project link from the card carried in the request, then, when a details service and a search
 * result exist, fetches the full record on a worker thread and adds license, update date, links
 * and versions. _loadVersion works as a generation counter, so an older fetch that finishes late
 * writes no results, status or loading flag once a newer activation has begun. Pin state is keyed
 * by the result's source and id and refreshed on every pin service change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Mods;
using SyneNix.Platform.Process;
using SyneNix.Presentation.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Страница мода из каталога: то же самое, что открывает клик по карточке,
/// только как отдельная страница со своей вкладкой и закреплением в сайдбаре.
/// Подробности догружаются в фоне: на странице уже есть всё, что пришло с
/// карточкой из поиска, а описание, лицензия, ссылки и версии приходят вторым запросом.
/// </summary>
public partial class ModDetailsViewModel : PageViewModelBase, IBreadcrumbTitle
{
	private readonly ModPageRequest _request;
	private readonly IModDetailsService? _details;
	private readonly IProcessHelper? _process;
	private readonly ISidebarNavigationService? _pages;
	private readonly SidebarPinService? _pins;
	/// <summary>
	/// Incremented by every ActivateAsync call; each call keeps its own value and compares it after
	/// the await to drop results from a superseded load.
	/// </summary>
	private int _loadVersion;

	public ObservableCollection<BuildFactViewModel> Facts { get; } = [];
	public ObservableCollection<ModVersionLineViewModel> Versions { get; } = [];
	public ObservableCollection<ModLinkViewModel> Links { get; } = [];
	public ObservableCollection<string> Categories { get; } = [];

	public ModDetailsViewModel(ModPageRequest request, IModDetailsService? details = null,
		IProcessHelper? process = null, ISidebarNavigationService? pages = null, SidebarPinService? pins = null)
	{
		_pins = pins;
		if (pins is not null)
		{
			// Any Changed event, whichever pin it concerns, re-raises CanPin, IsPinned and PinText
			// for this page.
			pins.Changed += (_, _) => NotifyPin();
		}
		_request = request;
		_details = details;
		_process = process;
		_pages = pages;
		Title = Loc.T("Мод");
	}

	protected ModDetailsViewModel() : this(new ModPageRequest())
	{
	}

	[ObservableProperty] public partial ModCatalogItemViewModel? Mod { get; private set; }
	[ObservableProperty] public partial bool IsLoadingDetails { get; private set; }
	[ObservableProperty] public partial string? DetailsStatus { get; private set; }
	[ObservableProperty] public partial string? FullDescription { get; private set; }

	public string? BreadcrumbTitle => Mod?.Name;
	public bool HasMod => Mod is not null;
	public bool IsMissing => Mod is null;
	public string? Author => Mod?.Result?.Author is { Length: > 0 } author ? Loc.F("Автор: {0}", author) : null;
	public bool HasVersions => Versions.Count > 0;
	public bool HasLinks => Links.Count > 0;
	public bool HasCategories => Categories.Count > 0;
	public bool HasDescription => !string.IsNullOrWhiteSpace(FullDescription);
	public bool CanPin => _pins is not null && Mod?.Result is not null;
	public bool IsPinned => PinId is { } id && (_pins?.IsPinned(SidebarPinKind.Mod, id) ?? false);
	public string PinText => IsPinned ? Loc.T("Открепить") : Loc.T("Закрепить");

	/// <summary>
	/// Example: a result with Source X and Id 42 gives the pin key X:42; with no search result the
	/// key is null, which turns pinning off.
	/// </summary>
	private string? PinId => Mod?.Result is { } found ? $"{found.Source}:{found.Id}" : null;

	[RelayCommand]
	private Task TogglePinAsync()
	{
		if (_pins is null || PinId is not { } id || Mod is not { } mod)
		{
			return Task.CompletedTask;
		}

		return _pins.ToggleAsync(SidebarPinKind.Mod, id, mod.Name);
	}

	private void NotifyPin()
	{
		OnPropertyChanged(nameof(CanPin));
		OnPropertyChanged(nameof(IsPinned));
		OnPropertyChanged(nameof(PinText));
	}

	public override async Task ActivateAsync(CancellationToken cancellationToken)
	{
		// The new generation is taken before any await, so an earlier call still waiting on its
		// fetch will see the mismatch.
		var version = ++_loadVersion;
		Mod = _request.Mod;
		// Everything is rebuilt from the request on each activation, so revisiting the page does
		// not duplicate entries.
		Facts.Clear();
		Versions.Clear();
		Links.Clear();
		Categories.Clear();
		FullDescription = Mod?.Description;
		DetailsStatus = null;

		if (Mod is not { } item)
		{
			Notify();
			return;
		}

		if (item.Result is { } result)
		{
			Facts.Add(new BuildFactViewModel(Loc.T("Источник"), result.Source.ToString()));
			Facts.Add(new BuildFactViewModel(Loc.T("Тип"), result.ContentType switch
			{
				LauncherContentType.Mod => Loc.T("мод"),
				LauncherContentType.Modpack => Loc.T("сборка модов"),
				LauncherContentType.ResourcePack => Loc.T("набор ресурсов"),
				LauncherContentType.ShaderPack => Loc.T("шейдеры"),
				var other => other.ToString()
			}));
		}
		Facts.Add(new BuildFactViewModel(Loc.T("Загрузок"), item.DownloadCount));
		if (item.RatingValue is { } rating and > 0)
		{
			Facts.Add(new BuildFactViewModel(Loc.T("Рейтинг"), rating.ToString("0.0", CultureInfo.CurrentCulture)));
		}
		// Blank categories are dropped and at most 12 are kept.
		foreach (var category in item.Categories.Where(category => !string.IsNullOrWhiteSpace(category)).Take(12))
		{
			Categories.Add(category);
		}
		// Only an https project URL becomes a link; any other scheme is left out.
		if (item.ProjectUrl is { Scheme: "https" } site)
		{
			Links.Add(new ModLinkViewModel(Loc.T("Страница мода"), site, OpenLinkAsync));
		}
		Notify();

		if (_details is null || item.Result is not { } query)
		{
			return;
		}

		IsLoadingDetails = true;
		DetailsStatus = Loc.T("Загружаем подробности…");
		try
		{
			// Runs on the thread pool so the service call does not start on the UI thread; the
			// same token cancels both the queued start and the request itself.
			var details = await Task.Run(() => _details.GetAsync(query, cancellationToken), cancellationToken);
			// A newer activation started meanwhile and owns the page now, so this result is
			// discarded.
			if (version != _loadVersion)
			{
				return;
			}
			DetailsStatus = null;
			if (details is null)
			{
				return;
			}
			// The card's description is kept when the details come back with an empty one.
			if (!string.IsNullOrWhiteSpace(details.Description))
			{
				FullDescription = details.Description;
			}
			if (details.License is { Length: > 0 } license)
			{
				Facts.Add(new BuildFactViewModel(Loc.T("Лицензия"), license));
			}
			if (details.UpdatedAt is { } updated)
			{
				Facts.Add(new BuildFactViewModel(Loc.T("Обновлён"), updated.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)));
			}
			// Links from the service replace the card's https link rather than being added to it.
			Links.Clear();
			foreach (var link in details.Links)
			{
				Links.Add(new ModLinkViewModel(link.Title, link.Url, OpenLinkAsync));
			}
			foreach (var modVersion in details.Versions)
			{
				Versions.Add(new ModVersionLineViewModel(modVersion));
			}
		}
		catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
		{
			// Each listed exception type, TaskCanceledException included, shows the same
			// no-connection message, but only for the current load; other exceptions propagate.
			if (version == _loadVersion)
			{
				DetailsStatus = Loc.T("Подробности не загрузились: нет связи с каталогом. Показано то, что есть в карточке.");
			}
		}
		finally
		{
			if (version == _loadVersion)
			{
				IsLoadingDetails = false;
			}
			// Runs for stale loads too; it only re-raises the Has* flags, which read the
			// collections as they are at that moment.
			Notify();
		}
	}

	private void Notify()
	{
		OnPropertyChanged(nameof(HasVersions));
		OnPropertyChanged(nameof(HasLinks));
		OnPropertyChanged(nameof(HasCategories));
		OnPropertyChanged(nameof(HasDescription));
	}

	private async Task OpenLinkAsync(Uri url)
	{
		if (_process is null)
		{
			return;
		}
		try
		{
			await _process.OpenUrlAsync(url);
		}
		catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
		{
			// A failure to open the URL is shown in the details status line instead of
			// propagating.
			DetailsStatus = exception.Message;
		}
	}

	[RelayCommand]
	private Task BackAsync() => _pages?.NavigateAsync("mods") ?? Task.CompletedTask;

	partial void OnModChanged(ModCatalogItemViewModel? value)
	{
		NotifyPin();
		OnPropertyChanged(nameof(BreadcrumbTitle));
		OnPropertyChanged(nameof(HasMod));
		OnPropertyChanged(nameof(IsMissing));
		OnPropertyChanged(nameof(Author));
		Title = value?.Name ?? Loc.T("Мод");
	}

	partial void OnFullDescriptionChanged(string? value) => OnPropertyChanged(nameof(HasDescription));
}

/// <summary>Версия мода: название, тип, загрузчик и версии игры в одну строку.</summary>
public sealed class ModVersionLineViewModel
{
	public ModVersionLineViewModel(ModVersionInfo version)
	{
		Title = string.IsNullOrWhiteSpace(version.Name) ? version.Number : version.Name;
		// Any type other than beta or alpha, null included, is shown as a release.
		var type = version.Type switch
		{
			"beta" => Loc.T("бета"),
			"alpha" => Loc.T("альфа"),
			_ => Loc.T("релиз")
		};
		var published = version.PublishedAt?.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
		var loaders = version.Loaders.Count > 0 ? string.Join(", ", version.Loaders) : null;
		// Up to four game versions are listed in full; more collapse to last entry, ellipsis,
		// first entry plus the count, e.g. five versions A, B, C, D, E show as E … A with 5.
		var games = version.GameVersions.Count switch
		{
			0 => null,
			<= 4 => string.Join(", ", version.GameVersions),
			_ => Loc.F("{0} … {1} ({2} версий)", version.GameVersions[^1], version.GameVersions[0], version.GameVersions.Count)
		};
		// Missing parts are skipped, so a version with no date, loaders or game versions shows
		// only its type label.
		Details = string.Join(" · ", new[] { type, published, loaders, games }.Where(part => !string.IsNullOrWhiteSpace(part)));
	}

	public string Title { get; }
	public string Details { get; }
}
