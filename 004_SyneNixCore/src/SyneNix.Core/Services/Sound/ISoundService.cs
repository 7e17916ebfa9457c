/*
 * Plays sound events at a given volume.
 */
namespace SyneNix.Core.Services.Sound;

public enum SoundEvent { GameStarted, DownloadDone, Test }

public interface ISoundService
{
    /// <summary>
    /// Callers can check IsSupported before calling Play.
    /// </summary>
    bool IsSupported { get; }
    void Play(SoundEvent sound, int volume);
}
