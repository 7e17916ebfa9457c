using SyneNix.Core.Models.Security;
using SyneNix.Core.Services.Security;

namespace SyneNix.Platform.Security;

/// <summary>
/// Keeps secrets in the preferred (system) store; only when it is unavailable, and only for the names
/// <c>allowFallback</c> accepts, in the fallback store. Secrets saved to the fallback earlier stay readable.
/// </summary>
public sealed class CompositeSecretStore : ISecretStore
{
    private readonly ISecretStore _preferred;
    private readonly ISecretStore _fallback;
    private readonly Func<string, bool> _allowFallback;

    public CompositeSecretStore(ISecretStore preferred, ISecretStore fallback, Func<string, bool> allowFallback)
    {
        _preferred = preferred;
        _fallback = fallback;
        _allowFallback = allowFallback;
    }

    public async Task SaveSecretAsync(string name, string value, CancellationToken cancellationToken)
    {
        try
        {
            await _preferred.SaveSecretAsync(name, value, cancellationToken);
        }
        catch (SecretStorageUnavailableException) when (_allowFallback(name))
        {
            await _fallback.SaveSecretAsync(name, value, cancellationToken);
            return;
        }

        // An older copy in the weaker store must not outlive the new value.
        await _fallback.DeleteSecretAsync(name, cancellationToken);
    }

    public async Task<string?> ReadSecretAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            var value = await _preferred.ReadSecretAsync(name, cancellationToken);
            if (value is not null)
                return value;
        }
        catch (SecretStorageUnavailableException) when (_allowFallback(name))
        {
        }

        return await _fallback.ReadSecretAsync(name, cancellationToken);
    }

    public async Task DeleteSecretAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            await _preferred.DeleteSecretAsync(name, cancellationToken);
        }
        catch (SecretStorageUnavailableException)
        {
            // Nothing can be removed from an unreachable store; signing out must still work.
        }

        await _fallback.DeleteSecretAsync(name, cancellationToken);
    }

    public async Task<IReadOnlyList<StoredSecretMetadata>> ListAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<StoredSecretMetadata> preferred;
        try
        {
            preferred = await _preferred.ListAsync(cancellationToken);
        }
        catch (SecretStorageUnavailableException)
        {
            preferred = [];
        }

        var fallback = await _fallback.ListAsync(cancellationToken);
        return preferred.Concat(fallback)
            .DistinctBy(x => x.Name, StringComparer.Ordinal)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
