/*
 * Drives CrashReportService end to end. It builds a draft from an instance folder that holds a
 * crash report and the latest log, then submits that draft for the signed-in account. The test
 * writes both files with personal data and an access token in them. It checks that the draft keeps
 * the useful lines while the path's user name, the e-mail and the token are removed. It then lists
 * the account's crash reports over HTTP to find the returned ticket. The last two calls check the
 * error codes for a missing sign-in and for diagnostics over the size limit.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Infrastructure.Diagnostics;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Tests.Infrastructure;

public sealed class CrashReportServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ARedactedCrashReportBecomesATicketOfThePlayer()
    {
        string build = Path.Combine(TestDataRoot.NewPaths().InstancesDirectory, "broken");
        Directory.CreateDirectory(Path.Combine(build, "crash-reports"));
        Directory.CreateDirectory(Path.Combine(build, "logs"));
        // The crash text carries the exception, the Java version, a Windows profile path and an
        // e-mail, so each redaction case has something to act on.
        await File.WriteAllTextAsync(Path.Combine(build, "crash-reports", "crash-2024-05-01_12.00.00-client.txt"), """
            ---- Minecraft Crash Report ----
            Description: Rendering overlay
            java.lang.NullPointerException: Cannot invoke "Foo.bar()"
            Mod File: C:\Users\IvanPetrov\AppData\Roaming\.minecraft\mods\sodium.jar
            Owner e-mail: ivan.petrov@example.org
            Java Version: 17.0.9, Eclipse Adoptium
            """, None);
        // The token follows --accessToken on a launch line, which is the form the log redaction
        // has to catch.
        await File.WriteAllTextAsync(Path.Combine(build, "logs", "latest.log"),
            "[main/INFO]: Launching with --accessToken s3cr3t-t0ken-value --version 1.20.1\n[Render thread/ERROR]: Game crashed\n", None);
        MemorySettings settings = new(standIn.Settings);
        string token = (await new SettingsFtApiClient(Http, settings).LoginAsync("steve", "steve-pass", None)).Session!.AccessToken;

        CrashReportDraft draft = await new CrashReportService(Http, settings, new FixedToken(token)).BuildAsync(build, "Broken", None);

        Assert.True(draft.HasCrashReport);
        Assert.Contains("java.lang.NullPointerException", draft.Diagnostics);
        Assert.Contains("Game crashed", draft.Diagnostics);
        Assert.Contains("17.0.9", draft.Diagnostics);
        // Only the user segment of the path is replaced by <user>, and the rest of the path stays
        // readable.
        Assert.Contains(@"C:\Users\<user>\AppData", draft.Diagnostics);
        foreach (string secret in new[] { "IvanPetrov", "ivan.petrov@example.org", "s3cr3t-t0ken-value" })
            Assert.DoesNotContain(secret, draft.Diagnostics);

        string ticket = await new CrashReportService(Http, settings, new FixedToken(token)).SubmitAsync(draft, "вылетает при входе", None);

        using HttpRequestMessage list = new(HttpMethod.Get, standIn.BaseUrl + "/api/v1/player/me/support/crash-reports");
        list.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using JsonDocument tickets = JsonDocument.Parse(await (await Http.SendAsync(list, None)).Content.ReadAsStringAsync(None));
        Assert.StartsWith("FT-", ticket);
        Assert.Contains(tickets.RootElement.EnumerateArray(), item => item.GetProperty("ticketId").GetString() == ticket);

        // With a null token the submit is refused with code sign_in_required.
        var unsigned = await Assert.ThrowsAsync<CrashReportException>(() =>
            new CrashReportService(Http, settings, new FixedToken(null)).SubmitAsync(draft, "", None));
        Assert.Equal("sign_in_required", unsigned.Code);
        // The with-expression keeps the rest of the draft valid while setting diagnostics to 2 *
        // 1024 * 1024 = 2,097,152 characters, which is refused with code too_large.
        var huge = await Assert.ThrowsAsync<CrashReportException>(() =>
            new CrashReportService(Http, settings, new FixedToken(token)).SubmitAsync(draft with { Diagnostics = new string('x', 2 * 1024 * 1024) }, "", None));
        Assert.Equal("too_large", huge.Code);
    }
}
