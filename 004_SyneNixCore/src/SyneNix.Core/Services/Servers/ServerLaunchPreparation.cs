namespace SyneNix.Core.Services.Servers;

/// <summary>
/// What <see cref="ServerLauncherService"/> needs on the java command line,
/// resolved once per launch: the JVM binary, and the exe's startup profiler
/// assembled from its fixed parts (the javaagent option plus the tick budget as
/// a system property). Empty <see cref="Error"/> means the launch may go on;
/// otherwise it carries the user-facing reason the launch must stop with.
/// </summary>
public sealed record ServerLaunchPreparation(
    string? JavaPath,
    string? JvmAgent,
    string? Error);
