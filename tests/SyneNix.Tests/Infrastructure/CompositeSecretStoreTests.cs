/*
 * Tests CompositeSecretStore when its first store always fails, so every operation falls through
 * to a FileSecretStore under a fresh data root. The predicate given as the third argument decides
 * which names may be written to the file vault, and here anything starting with "auth." is kept
 * out. The test saves one allowed secret and one refused secret, then checks both the composite
 * and the vault directly.
 */
using SyneNix.Core.Models.Security;
using SyneNix.Core.Services.Security;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Platform.Security;

namespace SyneNix.Tests.Infrastructure;

public sealed class CompositeSecretStoreTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task WithoutTheSystemStoreOnlyAllowedNamesGoToTheFileVault()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        FileSecretStore vault = new(paths);
        CompositeSecretStore store = new(new UnavailableStore(), vault, name => !name.StartsWith("auth.", StringComparison.Ordinal));

        await store.SaveSecretAsync("settings.token", "value-1", None);
        // A refused name is not silently dropped: the save surfaces the primary store's
        // unavailability to the caller.
        await Assert.ThrowsAsync<SecretStorageUnavailableException>(
            () => store.SaveSecretAsync("auth.refresh", "refresh-1", None));

        Assert.Equal("value-1", await store.ReadSecretAsync("settings.token", None));
        Assert.Equal("value-1", await vault.ReadSecretAsync("settings.token", None));
        // Reading the vault directly shows that the refused secret was never written there as a
        // fallback.
        Assert.Null(await vault.ReadSecretAsync("auth.refresh", None));
        // ListAsync also reaches the vault, which holds only the allowed name.
        Assert.Equal("settings.token", Assert.Single(await store.ListAsync(None)).Name);
    }

    /// <summary>
    /// Every member throws SecretStorageUnavailableException wrapping an IOException, as a machine
    /// with no keyring would.
    /// </summary>
    private sealed class UnavailableStore : ISecretStore
    {
        public Task SaveSecretAsync(string name, string value, CancellationToken cancellationToken) => throw Fail(name);

        public Task<string?> ReadSecretAsync(string name, CancellationToken cancellationToken) => throw Fail(name);

        public Task DeleteSecretAsync(string name, CancellationToken cancellationToken) => throw Fail(name);

        public Task<IReadOnlyList<StoredSecretMetadata>> ListAsync(CancellationToken cancellationToken) => throw Fail("*");

        private static SecretStorageUnavailableException Fail(string name) => new(name, new IOException("No keyring."));
    }
}
