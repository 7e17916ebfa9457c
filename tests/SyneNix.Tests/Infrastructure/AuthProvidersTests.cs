/*
 * Checks that OfflineDevAuthProvider signs in only while EnableOfflineDevAccount is on, and that
 * repeated sign-ins with one name reuse a single saved account.
 */
using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Settings;
using SyneNix.Infrastructure.Persistence.Accounts;
using SyneNix.Infrastructure.Services.External.AuthProviders;

namespace SyneNix.Tests.Infrastructure;

public sealed class AuthProvidersTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task TheOfflineAccountSignsInOnlyWhileItsSettingIsOn()
    {
        JsonAccountStore accounts = new(TestDataRoot.NewPaths());
        // The provider reads this same MemorySettings instance, so turning the setting on below
        // takes effect on the next call.
        MemorySettings settings = new(new LauncherSettings { EnableOfflineDevAccount = false });
        OfflineDevAuthProvider provider = new(settings, accounts);
        // The request carries an empty password.
        AuthRequest request = new(AuthProviderKind.OfflineDev, "Notch", string.Empty);

        AuthResult refused = await provider.AuthenticateAsync(request, None);

        Assert.False(refused.IsAuthenticated);
        // A refused sign-in stores no account.
        Assert.Empty(await accounts.GetAccountsAsync(None));

        await settings.SaveAsync(settings.Current with { EnableOfflineDevAccount = true }, None);
        AuthResult first = await provider.AuthenticateAsync(request, None);
        AuthResult second = await provider.AuthenticateAsync(request, None);

        Assert.True(first.IsAuthenticated);
        // The account id is fixed for this name and equal across both sign-ins, and the access
        // token is empty.
        Assert.Equal(Guid.Parse("b50ad385-829d-3141-a216-7e7d7539ba7f"), first.Session!.AccountId);
        Assert.Equal(first.Session.AccountId, second.Session!.AccountId);
        Assert.Empty(first.Session.AccessToken);
        // Two sign-ins leave one stored account with the requested name and the offline provider.
        LauncherAccount saved = Assert.Single(await accounts.GetAccountsAsync(None));
        Assert.Equal(("Notch", AuthProviderKind.OfflineDev), (saved.DisplayName, saved.Provider));
    }
}
