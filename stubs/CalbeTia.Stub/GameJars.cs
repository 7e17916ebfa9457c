// Stand-in for the Minecraft client and server jars (see Program.cs): builds stubs/game/*.java into runnable jars.
using System.Diagnostics;
using System.Security.Cryptography;

namespace CalbeTia.Stub;

/// <summary>
/// client.jar and server.jar built from the stand-in game sources with the JDK's <c>javac</c> and <c>jar</c>
/// (JAVA_HOME/bin first, then PATH), cached in <c>game-build/&lt;release&gt;</c> beside the stand-in and
/// reused while newer than their sources. Built on first use, once per release, under a lock.
/// </summary>
public sealed class GameJars
{
    public const string ClientMainClass = "StandInClient";
    public const string ServerMainClass = "StandInServer";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, GameJars> Built = new(StringComparer.Ordinal);

    private GameJars(GameJar client, GameJar server)
    {
        Client = client;
        Server = server;
    }

    public GameJar Client { get; }

    public GameJar Server { get; }

    /// <summary>The jars for <paramref name="release"/> (the server reports it as its version); builds them on first call.</summary>
    /// <exception cref="InvalidOperationException">No JDK was found, or javac/jar failed.</exception>
    public static GameJars For(string release)
    {
        lock (Gate)
        {
            if (!Built.TryGetValue(release, out GameJars? jars))
            {
                jars = Build(release);
                Built[release] = jars;
            }

            return jars;
        }
    }

    private static GameJars Build(string release)
    {
        string sources = Path.Combine(AppContext.BaseDirectory, "game");
        string folder = Path.Combine(AppContext.BaseDirectory, "game-build", string.Join("_", release.Split(Path.GetInvalidFileNameChars())));
        Directory.CreateDirectory(folder);
        return new GameJars(
            BuildJar(sources, folder, "client", ClientMainClass, release),
            BuildJar(sources, folder, "server", ServerMainClass, release));
    }

    private static GameJar BuildJar(string sources, string folder, string name, string mainClass, string release)
    {
        string source = Path.Combine(sources, mainClass + ".java");
        if (!File.Exists(source))
        {
            throw new InvalidOperationException($"The stand-in game source {source} is missing (the project copies stubs/game/*.java there).");
        }

        string jar = Path.Combine(folder, name + ".jar");
        if (!File.Exists(jar) || File.GetLastWriteTimeUtc(jar) <= File.GetLastWriteTimeUtc(source))
        {
            string classes = Path.Combine(folder, $"classes-{name}-{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(classes);
                Run(Tool("javac"), "--release", "17", "-encoding", "UTF-8", "-d", classes, source);
                File.WriteAllText(Path.Combine(classes, "version.txt"), release);
                string temporary = jar + "." + Guid.NewGuid().ToString("N") + ".tmp";
                Run(Tool("jar"), "--create", "--file", temporary, "--main-class", mainClass, "-C", classes, ".");
                File.Move(temporary, jar, overwrite: true);
            }
            finally
            {
                Directory.Delete(classes, recursive: true);
            }
        }

        byte[] bytes = File.ReadAllBytes(jar);
        return new GameJar(jar, Convert.ToHexStringLower(SHA1.HashData(bytes)), bytes.Length);
    }

    private static string Tool(string name)
    {
        string file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        IEnumerable<string> folders = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
        {
            folders = folders.Prepend(Path.Combine(javaHome, "bin"));
        }

        return folders.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException(
                $"No JDK found: the stand-in builds its Minecraft client and server jars with '{name}'. "
                + "Install a JDK 17 or newer and set JAVA_HOME to it, or put its bin folder on PATH.");
    }

    private static void Run(string tool, params string[] arguments)
    {
        ProcessStartInfo start = new(tool, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("Could not start " + tool);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{Path.GetFileName(tool)} failed with exit code {process.ExitCode}: {output.Result}{errors}".Trim());
        }
    }
}

/// <summary>A built jar: its path, SHA-1 (lowercase hex) and size in bytes.</summary>
public sealed record GameJar(string Path, string Sha1, long Size);
