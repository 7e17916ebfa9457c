/*
 * Cloud world saves contract. GetAsync reads the current state. UploadAsync sends a zip with
 * world, build and version labels, plus an optional id of a save it replaces. DownloadAsync writes
 * a save to a zip path, and DeleteAsync removes a save by id.
 */
namespace SyneNix.Core.Services.CloudSaves;

public interface ICloudSavesClient
{
    Task<CloudSavesState> GetAsync(CancellationToken cancellationToken);

    Task<CloudSaveInfo> UploadAsync(
        string zipPath,
        string worldName,
        string buildName,
        string minecraftVersion,
        Guid? replaces,
        IProgress<double> progress,
        CancellationToken cancellationToken);

    Task DownloadAsync(CloudSaveInfo save, string zipPath, IProgress<double> progress, CancellationToken cancellationToken);

    Task DeleteAsync(Guid saveId, CancellationToken cancellationToken);
}
