using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Social;
using SyneNix.Tests.Infrastructure;

namespace SyneNix.Tests.App;

/// <summary>The friends page of two launchers, Steve's and Alex's, over the stand-in. Befriends steve and alex on the
/// shared stand-in, so it runs apart from the other tests that do.</summary>
[Collection(nameof(SharedBuildRunsAlone))]
public sealed class FriendsTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task ARequestFromOnePageAcceptedOnTheOtherShowsTheFriendshipOnBoth()
    {
        (AppWorld steveWorld, FriendsViewModel steve, AppWorld alexWorld, FriendsViewModel alex) = await PagesAsync();
        FriendsView view = new() { DataContext = steve };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();
        try
        {
            await BefriendAsync(steve, alex);

            Assert.Equal(["Alex"], steve.Friends.Select(friend => friend.DisplayName));
            Assert.Equal(["Steve"], alex.Friends.Select(friend => friend.DisplayName));
            Assert.Empty(alex.IncomingRequests);
        }
        finally
        {
            await UnfriendAsync(steveWorld);
        }
    }

    [AvaloniaFact]
    public async Task AChatMessageSentIsReadByTheFriend()
    {
        (AppWorld steveWorld, FriendsViewModel steve, _, FriendsViewModel alex) = await PagesAsync();
        try
        {
            await BefriendAsync(steve, alex);
            await steve.Friends.Single().OpenChatCommand.ExecuteAsync(null);
            steve.ChatInput = "Заходи на сервер!";
            await steve.SendMessageCommand.ExecuteAsync(null);

            // Alex's page does not update by itself; a refresh brings the message in.
            await alex.RefreshCommand.ExecuteAsync(null);
            await alex.Friends.Single().OpenChatCommand.ExecuteAsync(null);

            ChatMessageItemViewModel message = alex.Messages[^1];
            // On Alex's side the message is not hers, because Steve wrote it.
            Assert.Equal(("Заходи на сервер!", false), (message.Body, message.IsMine));
            Assert.True(steve.Messages[^1].IsMine);
        }
        finally
        {
            await UnfriendAsync(steveWorld);
        }
    }

    [AvaloniaFact]
    public async Task ASharedBuildInstallsAsANewBuildForTheFriend()
    {
        (AppWorld steveWorld, FriendsViewModel steve, AppWorld alexWorld, FriendsViewModel alex) = await PagesAsync();
        GameInstanceProfile source = await steveWorld.CreateBuildAsync("Подарок для Алекс", "fabric");
        string mods = Directory.CreateDirectory(Path.Combine(source.Instance.Directory, "mods")).FullName;
        HttpClient http = new();
        foreach (string slug in new[] { "stub-core", "swift-render" })
        {
            JsonElement file = (await http.GetFromJsonAsync<JsonElement>($"{standIn.Settings.ModrinthApiBaseUrl}/project/{slug}/version"))[0].GetProperty("files")[0];
            await File.WriteAllBytesAsync(Path.Combine(mods, file.GetProperty("filename").GetString()!), await http.GetByteArrayAsync(file.GetProperty("url").GetString()));
        }

        try
        {
            await BefriendAsync(steve, alex);
            await steve.Friends.Single().OpenChatCommand.ExecuteAsync(null);
            // Index 0 is Steve's only build, the one made above.
            steve.ShareInstanceIndex = 0;
            await steveWorld.ConfirmingAsync(() => steve.ShareBuildCommand.ExecuteAsync(null));
            await alex.RefreshCommand.ExecuteAsync(null);
            await alexWorld.ConfirmingAsync(() => alex.IncomingBuilds.Single(build => build.Name == "Подарок для Алекс").InstallCommand.ExecuteAsync(null));

            // Alex's world had no builds before, so the installed one is its only profile.
            GameInstanceProfile installed = (await alexWorld.Get<IInstanceManagerService>().GetProfilesAsync(CancellationToken.None)).Single();
            Assert.Equal(("Подарок для Алекс", "fabric"), (installed.Instance.Name, installed.Instance.Loader));
            // Both jars must come over with the shared build.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(installed.Instance.Directory, "mods"), "*.jar").Length);
        }
        finally
        {
            await UnfriendAsync(steveWorld);
        }
    }

    private async Task<(AppWorld SteveWorld, FriendsViewModel Steve, AppWorld AlexWorld, FriendsViewModel Alex)> PagesAsync()
    {
        AppWorld steveWorld = await AppWorld.CreateAsync(standIn, "steve");
        AppWorld alexWorld = await AppWorld.CreateAsync(standIn, "alex");
        FriendsViewModel steve = steveWorld.Get<FriendsViewModel>();
        FriendsViewModel alex = alexWorld.Get<FriendsViewModel>();
        await steve.ActivateAsync(CancellationToken.None);
        await alex.ActivateAsync(CancellationToken.None);
        return (steveWorld, steve, alexWorld, alex);
    }

    /// <summary>Steve asks Alex by nickname on his page; Alex accepts on hers.</summary>
    private static async Task BefriendAsync(FriendsViewModel steve, FriendsViewModel alex)
    {
        steve.NewFriendNickname = "Alex";
        await steve.AddFriendCommand.ExecuteAsync(null);
        // Alex refreshes to see the request, and Steve refreshes afterwards to see that it was
        // accepted.
        await alex.RefreshCommand.ExecuteAsync(null);
        await alex.IncomingRequests.Single(request => request.DisplayName == "Steve").AcceptCommand.ExecuteAsync(null);
        await steve.RefreshCommand.ExecuteAsync(null);
    }

    private static async Task UnfriendAsync(AppWorld steveWorld)
    {
        ISocialService social = steveWorld.Get<ISocialService>();
        // Every friend of Steve is removed, not only Alex.
        foreach (var friend in await social.GetFriendsAsync(CancellationToken.None))
        {
            await social.RemoveAsync(friend.PlayerId, CancellationToken.None);
        }
    }
}
