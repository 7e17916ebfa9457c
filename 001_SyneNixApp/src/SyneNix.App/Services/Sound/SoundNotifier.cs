using SyneNix.App.Services.Theming;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Services.Downloads;
using SyneNix.Core.Services.Sound;

namespace SyneNix.App.Services.Sound;

/// <summary>Связывает события лаунчера со звуком; здесь одно правило «тихо в игре»,
/// чтобы оно не расходилось по вызывающему коду.</summary>
public sealed class SoundNotifier
{
    private readonly ISoundService _sound;
    private readonly IThemeService _themes;
    private readonly IDownloadQueueService? _queue;
    /// <summary>
    /// False until the first snapshot is stored, so downloads that are already completed at startup
    /// never play a sound.
    /// </summary>
    private bool _downloadsSeen;
    private readonly Dictionary<Guid, DownloadState> _downloads = [];

    /// <summary>Игра запущена и ещё работает — при «тихо в игре» звуки, кроме запуска, молчат.</summary>
    public bool IsGameRunning { get; set; }

    public bool IsSupported => _sound.IsSupported;

    public SoundNotifier(ISoundService sound, IThemeService themes, IDownloadQueueService? queue = null)
    {
        _sound = sound;
        _themes = themes;
        _queue = queue;
        // The handler discards the task. Only IO, access and JSON errors from reading the queue
        // are caught inside it.
        if (queue is not null)
            queue.Changed += (_, _) => _ = CheckDownloadsAsync();
    }

    /// <summary>Сигнализирует, если звук включён и допустим сейчас.</summary>
    public bool Notify(SoundEvent sound)
    {
        var profile = _themes.Profile;
        // GameStarted ignores quiet-in-game, but SoundEnabled off silences everything. The false
        // result tells the caller nothing played.
        if (!profile.SoundEnabled || sound != SoundEvent.GameStarted && profile.SoundQuietInGame && IsGameRunning)
            return false;

        _sound.Play(sound, profile.SoundVolume);
        return true;
    }

    /// <summary>«Проверить звук» в «Звуке и уведомлениях»: звучит при любых настройках.</summary>
    public void Test(int volume) => _sound.Play(SoundEvent.Test, volume);

    private async Task CheckDownloadsAsync()
    {
        if (_queue is null)
            return;

        IReadOnlyList<DownloadItem> items;
        try
        {
            items = await _queue.GetItemsAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return;
        }

        var completed = false;
        // Changed may fire again while a check is still running; the map and the flag must change
        // together.
        lock (_downloads)
        {
            foreach (var item in items)
            {
                // Only a change from a known, not-completed state counts. An item first seen
                // already completed stays silent, and several completions in one pass give one
                // sound.
                if (_downloadsSeen && item.State == DownloadState.Completed && _downloads.TryGetValue(item.Id, out var previous) && previous != DownloadState.Completed)
                    completed = true;
                _downloads[item.Id] = item.State;
            }
            _downloadsSeen = true;
        }

        if (completed)
            Notify(SoundEvent.DownloadDone);
    }
}
