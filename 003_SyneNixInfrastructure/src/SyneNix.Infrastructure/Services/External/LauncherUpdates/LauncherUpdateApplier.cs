using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;
using Microsoft.Extensions.Logging;

namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

/// <summary>
/// Hands a staged package to the updater copy: the updater waits for this process to exit,
/// swaps the install and restarts the launcher with <c>--restarted</c>.
/// </summary>
public sealed class LauncherUpdateApplier : ILauncherUpdateApplier
{
    private readonly ILaunchGate _gate;
    private readonly ILogger<LauncherUpdateApplier> _log;
    private readonly int _waitForProcessId;

    /// <param name="waitForProcessId">The process the updater waits for before it swaps files; this launcher by default.</param>
    public LauncherUpdateApplier(ILaunchGate gate, ILogger<LauncherUpdateApplier> logger, int? waitForProcessId = null)
    {
        _gate = gate;
        _log = logger;
        _waitForProcessId = waitForProcessId ?? Environment.ProcessId;
    }

    /// <summary>
    /// Returns once the updater has been started, without waiting for it. The gate is closed before
    /// the start and reopened only if the start fails; on success it stays closed.
    /// </summary>
    public Task<LauncherUpdateApplyResult> StartApplyAsync(
        LauncherUpdateApplyRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(request.ExpectedSha256) || string.IsNullOrWhiteSpace(request.Version))
        {
            // The updater refuses an unverified package anyway; refusing here keeps the game launchable.
            return Task.FromResult(new LauncherUpdateApplyResult(
                false,
                string.Empty,
                Loc.T("Обновление не установлено: не указаны контрольная сумма или версия пакета.")));
        }

        var startInfo = CreateStartInfo(request);
        // This string is built only for logs and the result. The real argument quoting is done by
        // ArgumentList.
        var commandLine = string.Join(' ', new[] { startInfo.FileName }.Concat(startInfo.ArgumentList).Select(Quote));

        // No game may start from here on: the install is about to be replaced.
        _gate.Close(Loc.T("Устанавливается обновление лаунчера."));
        try
        {
            // Disposing releases only the handle; the updater keeps running.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("The updater process was not started.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _gate.Open();
            _log.LogError(ex, "The updater could not be started: {CommandLine}", commandLine);
            return Task.FromResult(new LauncherUpdateApplyResult(
                false,
                commandLine,
                Loc.T("Не удалось запустить программу обновления.")));
        }

        _log.LogInformation("The updater was started for version {Version}: {CommandLine}", request.Version, commandLine);
        return Task.FromResult(new LauncherUpdateApplyResult(
            true,
            commandLine,
            Loc.T("Обновление будет установлено после закрытия лаунчера.")));
    }

    private ProcessStartInfo CreateStartInfo(LauncherUpdateApplyRequest request)
    {
        var updater = request.UpdaterExecutablePath;
        // A .dll updater is run by the dotnet host, with the dll path as the first argument.
        var startInfo = new ProcessStartInfo(updater.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? DotnetHost() : updater)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(updater)
        };
        if (startInfo.FileName != updater)
        {
            startInfo.ArgumentList.Add(updater);
        }

        // The non-null assertions rely on StartApplyAsync having rejected a blank checksum or
        // version before it calls this method.
        foreach (var argument in new[]
                 {
                     "apply",
                     "--package", request.StagedPackagePath,
                     "--install-dir", request.InstallDirectory,
                     "--backup-dir", request.BackupDirectory,
                     "--sha256", request.ExpectedSha256!,
                     "--version", request.Version!,
                     "--wait-for", _waitForProcessId.ToString(CultureInfo.InvariantCulture),
                     "--restart", request.CurrentExecutablePath,
                     "--restarted"
                 }.Concat(request.RestartArguments))
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private static string DotnetHost()
    {
        // A framework-dependent updater runs on the host that runs the launcher when there is one.
        var current = Environment.ProcessPath;
        return current != null && Path.GetFileNameWithoutExtension(current).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? current
            : "dotnet";
    }

    private static string Quote(string argument) =>
        argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
