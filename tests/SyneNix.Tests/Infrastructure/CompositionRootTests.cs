/*
 * Builds the demo service graph through CompositionRoot and checks that it is rooted at the test
 * data directory, registers a CalbeTia auth provider and can load settings.
 */
using SyneNix.Infrastructure.Composition;

namespace SyneNix.Tests.Infrastructure;

public sealed class CompositionRootTests
{
    [Fact]
    public async Task AddInfrastructureResolvesEveryService()
    {
        LauncherServices services = CompositionRoot.CreateDemoServices();
        try
        {
            Assert.Equal(TestDataRoot.Root, services.Paths.Root);
            Assert.Contains(services.AuthProviders, provider => provider.Kind == SyneNix.Core.Auth.AuthProviderKind.CalbeTia);
            Assert.NotNull(await services.Settings.LoadAsync(CancellationToken.None));
        }
        finally
        {
            // The provider is disposed asynchronously in finally, so the services built for the
            // check are released even when an assertion fails.
            await ((IAsyncDisposable)services.ServiceProvider!).DisposeAsync();
        }
    }
}
