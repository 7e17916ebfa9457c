using System.Runtime.CompilerServices;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Tests;

/// <summary>
/// Points FT_LAUNCHER_DATA_ROOT at a temporary folder before any test runs, so nothing touches the
/// user's launcher data; each test takes a data root of its own below it.
/// </summary>
public static class TestDataRoot
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("synenix-tests-").FullName;

    /// <summary>
    /// A module initializer runs once when the assembly loads, before any test code, so the
    /// variable is set first.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("FT_LAUNCHER_DATA_ROOT", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                // Deletion is best effort: an IOException leaves the folder behind instead of
                // failing process exit.
                Directory.Delete(Root, recursive: true);
            }
            catch (IOException)
            {
            }
        };
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no dashes.
    /// </summary>
    public static AppPaths NewPaths() => new(Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName);
}
