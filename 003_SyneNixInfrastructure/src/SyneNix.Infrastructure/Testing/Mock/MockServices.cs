using System.IO.Compression;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Updates;

namespace SyneNix.Infrastructure.Testing.Mock;

/// <summary>
/// Заглушка поиска модов. Для демо возвращает реалистичные данные из 5 источников,
/// фильтрует по запросу и категории, сортирует по рейтингу/скачиваниям.
/// </summary>
public sealed class MockModBrowserService : IModBrowserService
{
    public Task<IReadOnlyList<ModSearchResult>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken)
    {
        var query = request.Query?.Trim() ?? string.Empty;
        // An empty source set means every source kind except ManualArchive, so a manual archive is
        // only returned when it is asked for explicitly.
        var sources = request.Sources.Count == 0
            ? Enum.GetValues<ModSourceKind>().Where(x => x != ModSourceKind.ManualArchive).ToHashSet()
            : request.Sources;

        // Each filter is skipped when its request field is blank. The query matches Name or
        // Summary ignoring case, the version must match exactly, the loader matches as a substring
        // ignoring case, and an item with null Categories never passes a category filter.
        var items = new[]
        {
            new ModSearchResult("sodium", ModSourceKind.Modrinth, LauncherContentType.Mod, "Sodium", Loc.T("Оптимизация рендера клиента Minecraft."), "CaffeineMC", "1.20.1", "Fabric", 45_000_000, "https://modrinth.com/mod/sodium", false, true, Categories: ["utility"]),
            new ModSearchResult("iris", ModSourceKind.Modrinth, LauncherContentType.Mod, "Iris Shaders", Loc.T("Поддержка шейдеров для Fabric/Quilt."), "IrisShaders", "1.20.1", "Fabric", 30_000_000, "https://modrinth.com/mod/iris", false, true, Categories: ["utility"]),
            new ModSearchResult("jei", ModSourceKind.CurseForge, LauncherContentType.Mod, "Just Enough Items", Loc.T("Просмотр рецептов и предметов."), "mezz", "1.20.1", "Forge", 250_000_000, "https://www.curseforge.com/minecraft/mc-mods/jei", true, true, Categories: ["utility"]),
            new ModSearchResult("ft-smp-pack", ModSourceKind.CalbeTia, LauncherContentType.Modpack, "CalbeTia SMP Pack", Loc.T("Сборка под FT SMP с проверяемым manifest."), "CalbeTia", "1.20.1", "Fabric", 1200, "calbetia://modpacks/ft-smp-pack", false, true, Categories: ["technology"]),
            new ModSearchResult("worldedit", ModSourceKind.Hangar, LauncherContentType.Plugin, "WorldEdit", Loc.T("Инструменты редактирования мира для серверов."), "EngineHub", "1.20.1", "Paper", 5_000_000, "https://hangar.papermc.io/EngineHub/WorldEdit", false, true, Categories: ["utility"]),
            new ModSearchResult("paper", ModSourceKind.PaperMc, LauncherContentType.Plugin, "Paper server plugins", Loc.T("Каталог плагинов для Paper/Purpur серверов."), "PaperMC", "1.20.1", "Paper", 0, "https://hangar.papermc.io", false, true, Categories: ["utility"])
        }.Where(x => sources.Contains(x.Source) && (x.ContentType == request.ContentType || request.ContentType == LauncherContentType.Modpack && x.ContentType == LauncherContentType.Modpack))
         .Where(x => string.IsNullOrWhiteSpace(query) || x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Summary.Contains(query, StringComparison.OrdinalIgnoreCase))
         .Where(x => string.IsNullOrWhiteSpace(request.MinecraftVersion) || x.MinecraftVersion == request.MinecraftVersion)
         .Where(x => string.IsNullOrWhiteSpace(request.Loader) || x.Loader.Contains(request.Loader, StringComparison.OrdinalIgnoreCase))
         .Where(x => string.IsNullOrWhiteSpace(request.Category) || (x.Categories?.Contains(request.Category, StringComparer.OrdinalIgnoreCase) ?? false));

        // Unrated items sort as rating 0. With Downloads sort, the 250,000,000 item comes before
        // the 45,000,000 one, and ties fall back to name order. The default puts verified sources
        // first, then higher downloads.
        IOrderedEnumerable<ModSearchResult> ordered = request.Sort switch
        {
            ModSearchSort.Downloads => items.OrderByDescending(x => x.Downloads).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
            ModSearchSort.Rating => items.OrderByDescending(x => x.Rating ?? 0).ThenByDescending(x => x.Downloads),
            ModSearchSort.Alphabetical => items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => items.OrderByDescending(x => x.IsVerifiedSource).ThenByDescending(x => x.Downloads)
        };

        // ToList runs the deferred filters once, and the task is already complete when returned.
        return Task.FromResult<IReadOnlyList<ModSearchResult>>(ordered.ToList());
    }

    public async Task<ModpackImportResult> ImportModpackAsync(string filePath, CancellationToken cancellationToken)
    {
        // A blank path or missing file gives a failed result with format "unknown" instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return new ModpackImportResult(false, "unknown", Loc.T("Файл сборки не найден."), null);
        }

        // The extension is lowercased, so ".ZIP" and ".zip" are handled the same way.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Only ".zip" opens the archive. The other known extensions are named from the extension
        // alone, and any other extension still gives a successful result with format "unknown".
        var format = extension switch
        {
            ".mrpack" => "Modrinth .mrpack",
            ".zip" => await DetectZipFormatAsync(filePath, cancellationToken),
            ".mcpack" => "Minecraft Bedrock .mcpack / custom",
            _ => "unknown"
        };

        // The group always gets version "1.20.1", loader "Fabric" and no entries, whatever the
        // archive holds. Its name is the file name without its extension.
        var group = new ModGroup(Guid.NewGuid(), Path.GetFileNameWithoutExtension(filePath), Loc.F("Импортировано из {0}", format), "1.20.1", "Fabric", DateTimeOffset.UtcNow, Array.Empty<ModGroupEntry>());
        return new ModpackImportResult(true, format, Loc.F("Сборка распознана как {0}. Для установки нужен конвертер manifest-файлов под FT install plan.", format), group);
    }

    public async Task<string> ExportGroupAsync(ModGroup group, string targetDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);
        // The group name is passed through Sanitize, so characters that are invalid in file names
        // cannot break the path.
        var file = Path.Combine(targetDirectory, Sanitize(group.Name) + ".ftpack.json");
        // File.Create replaces an existing file of the same name.
        await using var stream = File.Create(file);
        // Web defaults write camelCase property names, and the output is indented.
        await JsonSerializer.SerializeAsync(stream, group, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }, cancellationToken);
        return file;
    }

    public Task<string> CreateShareCodeAsync(ModGroup group, CancellationToken cancellationToken)
    {
        // Takes the first 8 hex digits of the id in uppercase, then the absolute value of the name
        // hash modulo 9999, padded to four digits (0000 to 9998), giving a code such as
        // "FT-3F2A9C1E-0042". String hash codes are randomized per process in .NET, so the suffix
        // for the same name can differ between runs.
        return Task.FromResult($"FT-{group.Id.ToString("N").Substring(0, 8).ToUpperInvariant()}-{Math.Abs(group.Name.GetHashCode() % 9999):0000}");
    }

    private static async Task<string> DetectZipFormatAsync(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Cancellation is checked once after the archive opens. The entry scans below do not check
        // it.
        cancellationToken.ThrowIfCancellationRequested();

        // The checks run in order and the first match wins. The first two need an exact full path,
        // so a file with that name inside a folder does not match.
        if (archive.Entries.Any(x => x.FullName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)))
        {
            return "CurseForge zip";
        }

        if (archive.Entries.Any(x => x.FullName.Equals("instance.cfg", StringComparison.OrdinalIgnoreCase) || x.FullName.Equals("mmc-pack.json", StringComparison.OrdinalIgnoreCase)))
        {
            return "Prism/MultiMC/PolyMC zip";
        }

        // Matches "technic" anywhere in an entry path, ignoring case.
        if (archive.Entries.Any(x => x.FullName.Contains("technic", StringComparison.OrdinalIgnoreCase)))
        {
            return "Technic zip";
        }

        return "generic zip";
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Each invalid character is replaced one-for-one with '-', so the length stays the same.
        // An empty name gives just the extension as the file name.
        return new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
    }
}

/// <summary>
/// Заглушка установки сборки: строит план с демо-ссылками и записывает демо-файлы модов.
/// </summary>
public sealed class MockModpackService : IModpackService
{
    public Task<InstallPlan> CreateInstallPlanAsync(string modpackId, string targetDirectory, CancellationToken cancellationToken)
    {
        // The loader is Fabric when the id contains "rpg" (ignoring case) and Forge otherwise. The
        // version and the two download URLs are the same for every id.
        return Task.FromResult(new InstallPlan(modpackId, targetDirectory, "1.20.1", modpackId.Contains("rpg", StringComparison.OrdinalIgnoreCase) ? "Fabric" : "Forge", new[] { "https://cdn.calbetia.example/mods/example-required.jar", "https://cdn.calbetia.example/mods/example-ui.jar" }));
    }

    public async Task ExecuteInstallPlanAsync(InstallPlan plan, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The folder is created even when there are no URLs. In that case progress is never
        // reported.
        var mods = Path.Combine(plan.TargetDirectory, "mods");
        Directory.CreateDirectory(mods);
        for (int i = 0; i < plan.DownloadUrls.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file name is the last segment of the URL path, so two URLs ending in the same
            // name write to the same file.
            var fileName = Path.GetFileName(new Uri(plan.DownloadUrls[i]).AbsolutePath);
            // The file is plain text recording the modpack id and URL, not a downloaded file.
            var content = "demo mod file generated by FT Launcher for " + plan.ModpackId + "; url=" + plan.DownloadUrls[i];
            await File.WriteAllTextAsync(Path.Combine(mods, fileName), content, cancellationToken);
            // Reports the fraction done after each file. With two URLs this gives 0.5 and then
            // 1.0.
            progress?.Report((i + 1d) / plan.DownloadUrls.Count);
            // The 100 ms pause per file can be cancelled, which ends the loop with an exception.
            await Task.Delay(100, cancellationToken);
        }
    }
}

/// <summary>
/// Имитация загрузки на paste-сервисы: возвращает правдоподобную ссылку без обращения к сети.
/// </summary>
public sealed class MockPasteService : IPasteService
{
    public Task<string> UploadAsync(string serviceName, string title, string content, string? apiToken, CancellationToken cancellationToken)
    {
        // The hash mixes the service name, the title, the content length and the current minute,
        // then is shown in hex. The same inputs within the same minute of one process give the
        // same link.
        var fakeHash = Math.Abs(HashCode.Combine(serviceName, title, content.Length, DateTimeOffset.UtcNow.Minute)).ToString("x");
        // Matching ignores case. Each host accepts one or two spellings, and any unknown name
        // falls through to the last host.
        var url = serviceName.ToLowerInvariant() switch
        {
            "0x0.st" or "zeroxzero" => $"https://0x0.st/{fakeHash}",
            "paste.gg" or "pastegg" => $"https://paste.gg/p/anonymous/{fakeHash}",
            "hastebin" => $"https://hastebin.com/share/{fakeHash}",
            _ => $"https://mclo.gs/{fakeHash}"
        };
        return Task.FromResult(url);
    }
}
