/*
 * Tests the profile pages for the alex account. A skin chosen through the PickSkinFile hook is
 * uploaded and then appears on a newly activated page. Revoking the other sessions keeps the
 * current session and its access token. A PIN set on the profile must be entered when the last
 * saved session is unlocked, and a wrong entry is counted. Dialogs are answered through
 * AppWorld.ConfirmingAsync or by driving world.Dialogs.Current. The class runs in a collection
 * with parallelisation turned off.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SyneNix.App.Services.Auth;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Services.Auth;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Tests.App;

/// <summary>The profile over the stand-in: the skin, the account's sessions and the PIN.</summary>
[Collection(nameof(SessionRevokingRunsAlone))]
public sealed class ProfileTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task AnUploadedSkinShowsOnTheAppearancePageAfterAReload()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn, "alex");
        AppearanceViewModel appearance = world.Get<AppearanceViewModel>();
        await appearance.ActivateAsync(CancellationToken.None);
        // Replaces the file picker, so the upload receives the generated 64 × 64 PNG without any
        // UI.
        appearance.PickSkinFile = () => Task.FromResult<byte[]?>(Skin());

        await world.ConfirmingAsync(() => appearance.UploadSkinCommand.ExecuteAsync(null));
        // A page activated after the upload must show the custom skin and a preview, and the
        // original page must report no error.
        AppearanceViewModel reloaded = world.Get<AppearanceViewModel>();
        await reloaded.ActivateAsync(CancellationToken.None);

        Assert.Null(appearance.ErrorMessage);
        Assert.Equal("Свой скин", reloaded.SkinDescription);
        Assert.NotNull(reloaded.SkinPreview);
    }

    [AvaloniaFact]
    public async Task RevokingTheOtherSessionsLeavesOnlyThisOne()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn, "alex");
        // A second login from a separate client creates another session for alex, so there is one
        // to revoke.
        await new SettingsFtApiClient(new HttpClient(), new MemorySettings(standIn.Settings)).LoginAsync("alex", "alex-pass", CancellationToken.None);
        ProfileViewModel profile = world.Get<ProfileViewModel>();
        await profile.LoadSessionsCommand.ExecuteAsync(null);
        Assert.True(profile.HasOtherSessions);

        await world.ConfirmingAsync(() => profile.RevokeOthersCommand.ExecuteAsync(null));

        Assert.True(Assert.Single(profile.Sessions).IsCurrent);
        // The current session must still yield an access token after the other sessions are
        // revoked.
        Assert.NotNull(await world.Get<IAccessTokenProvider>().GetAccessTokenAsync(CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task APinSetOnTheProfileIsAskedAtTheNextStartAndAWrongOneCounts()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn, "alex");
        ProfileViewModel profile = world.Get<ProfileViewModel>();
        Guid account = world.Get<IAccountSessionService>().Current!.AccountId;

        await world.ConfirmingAsync(() => profile.SetPinCommand.ExecuteAsync(null), dialog => dialog.InputText = "4821");
        AccountPinService pins = world.Get<AccountPinService>();

        // Not awaited yet: the unlock waits on the PIN dialog, which the test answers while the
        // unlock is pending.
        Task<UnlockOutcome> unlocking = world.Get<AccountSessionService>().UnlockLastSavedAsync(CancellationToken.None);
        await AppWorld.UntilAsync(() => world.Dialogs.Current is not null);
        var prompt = world.Dialogs.Current!;
        prompt.InputText = "1111";
        prompt.ConfirmCommand.Execute(null);
        // The wrong PIN keeps the dialog open with an error and raises the failure count to 1; the
        // correct PIN then completes the unlock.
        Assert.StartsWith("Неверный PIN", prompt.InputError);
        Assert.Equal(1, pins.GetState(account).FailedAttempts);
        prompt.InputText = "4821";
        prompt.ConfirmCommand.Execute(null);

        Assert.True(profile.HasPin);
        Assert.Equal(UnlockOutcome.Unlocked, await unlocking);
    }

    /// <summary>A 64 × 64 PNG, as a skin file is.</summary>
    private static byte[] Skin()
    {
        using WriteableBitmap bitmap = new(new PixelSize(64, 64), new Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Unpremul);
        using MemoryStream png = new();
        // Encodes the blank bitmap as a PNG into the memory stream.
        bitmap.Save(png);
        return png.ToArray();
    }
}

/// <summary>Revoking alex's other sessions would sign out the tests that run beside it as alex.</summary>
[CollectionDefinition(nameof(SessionRevokingRunsAlone), DisableParallelization = true)]
public sealed class SessionRevokingRunsAlone;
