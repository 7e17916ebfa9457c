/*
 * Immutable records describing a game launch: the options it takes, the planned process command
 * line, captured output lines and the final exit result.
 */
namespace SyneNix.Core.Models.Launching;

/// <summary>
/// PlayerUuid is the only nullable member; memory limits are whole megabytes.
/// </summary>
public sealed record LaunchOptions(
    GameInstance Instance,
    string JavaPath,
    int MinMemoryMb,
    int MaxMemoryMb,
    int WindowWidth,
    int WindowHeight,
    bool Fullscreen,
    string CustomJvmArguments,
    string PreLaunchCommand,
    string WrapperCommand,
    string PostExitCommand,
    bool AddDraslArguments,
    string DraslBaseUrl,
    string DraslAuthlibInjectorPath,
    string AccessToken,
    string PlayerName,
    Guid? PlayerUuid,
    string ServerAddress
);

/// <summary>
/// Arguments is a single string, not a list.
/// </summary>
public sealed record LaunchPlan(
    string Executable,
    string Arguments,
    string WorkingDirectory,
    IReadOnlyList<string> EnvironmentKeys,
    string Summary
);

public sealed record LaunchLogLine(
    DateTimeOffset TimestampUtc,
    string Stream,
    string Text
);

/// <summary>
/// Elapsed is stored alongside both timestamps rather than computed from them.
/// </summary>
public sealed record GameProcessResult(
    int ExitCode,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset FinishedAtUtc,
    TimeSpan Elapsed
);
