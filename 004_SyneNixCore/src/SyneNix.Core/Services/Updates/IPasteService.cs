/*
 * Declares an asynchronous upload of titled text to a named service; the API token may be null.
 */
namespace SyneNix.Core.Services.Updates;

public interface IPasteService
{
    Task<string> UploadAsync(
        string serviceName,
        string title,
        string content,
        string? apiToken,
        CancellationToken cancellationToken);
}
