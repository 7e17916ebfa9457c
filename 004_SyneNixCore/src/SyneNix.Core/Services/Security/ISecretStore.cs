/*
 * Stores named string secrets: save, read and delete by name. ReadSecretAsync returns a nullable
 * string, and ListAsync returns metadata rather than secret values.
 */
using SyneNix.Core.Models.Security;

namespace SyneNix.Core.Services.Security;

public interface ISecretStore
{
    Task SaveSecretAsync(string name, string value, CancellationToken cancellationToken);

    Task<string?> ReadSecretAsync(string name, CancellationToken cancellationToken);

    Task DeleteSecretAsync(string name, CancellationToken cancellationToken);

    Task<IReadOnlyList<StoredSecretMetadata>> ListAsync(CancellationToken cancellationToken);
}
