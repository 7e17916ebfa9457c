/*
 * Command-line updater with two modes. Rollback waits for an optional process, calls
 * UpdateInstaller.Rollback and writes an update.rollback marker on success. Apply requires a
 * SHA-256 unless --allow-unverified-package is given. It then verifies the hash, validates entry
 * paths and checks the version before waiting and polling for locked files. Finally it calls
 * UpdateInstaller.Apply and writes an update.applied, update.locked or update.rollback marker.
 * After each rollback, locked, success or failure outcome, the optional --restart program is
 * launched. Distinct exit codes 0 to 7 report each outcome.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using SyneNix.Updater;

internal class Program
{
    private static int Main(string[] args)
    {
        // The mode is matched case-insensitively. Anything else prints usage and exits with 2.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
        if (mode is not "apply" and not "rollback")
        {
            Console.Error.WriteLine("Usage: SyneNix.Updater apply --package <zip> --install-dir <dir> --backup-dir <dir> --sha256 <hex> --version <x.y.z[-beta.N]> [--wait-for <pid>] [--restart <exe> ...args]\n       SyneNix.Updater rollback --install-dir <dir> [--wait-for <pid>] [--restart <exe> ...args]\n       --allow-unverified-package skips the hash requirement (local development only).");
            return 2;
        }

        Dictionary<string, string> options = ParseOptions(args.Skip(1).ToArray());
        string installDir = RequireOption(options, "install-dir");
        // A non-numeric --wait-for value is ignored, which means no wait.
        int? waitForPid = options.TryGetValue("wait-for", out string? waitText) && int.TryParse(waitText, out int parsedPid)
            ? parsedPid
            : null;
        string? restartExe = options.TryGetValue("restart", out string? restart) ? restart : null;
        string restartArgs = options.TryGetValue("restart-args", out string? restartRaw) ? restartRaw : string.Empty;

        if (mode == "rollback")
        {
            WaitForProcess(waitForPid);
            // The marker is written only when rollback reports success. The restart still happens
            // on failure, which exits with 5.
            bool rolledBack = UpdateInstaller.Rollback(installDir);
            if (rolledBack)
            {
                string markerPath = Path.Combine(installDir, "update.rollback");
                File.WriteAllText(
                    markerPath,
                    $"{DateTimeOffset.UtcNow:O}\r\ninterrupted update rolled back"
                );
            }

            RestartIfRequested();
            return rolledBack ? 0 : 5;
        }

        string packagePath = RequireOption(options, "package");
        string backupDir = RequireOption(options, "backup-dir");
        string? expectedHash = options.TryGetValue("sha256", out string? hashValue) ? hashValue : null;
        bool allowUnverified = options.ContainsKey("allow-unverified-package");
        string? expectedVersion = options.TryGetValue("version", out string? versionValue) ? versionValue : null;
        // Both a missing hash and a mismatched hash exit with 3.
        if (string.IsNullOrWhiteSpace(expectedHash) && !allowUnverified)
        {
            Console.Error.WriteLine("Refusing to apply an update package without --sha256.");
            return 3;
        }

        if (!string.IsNullOrWhiteSpace(expectedHash)
            && !UpdateInstaller.VerifySha256(packagePath, expectedHash))
        {
            Console.Error.WriteLine("Update package SHA-256 mismatch.");
            return 3;
        }

        try
        {
            UpdateInstaller.ValidatePackageEntries(packagePath, installDir);
        }
        catch (InvalidDataException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 4;
        }

        // With the unverified flag, the version check is skipped even if --version is supplied.
        if (!allowUnverified)
        {
            string? versionError = string.IsNullOrWhiteSpace(expectedVersion)
                ? "Refusing to apply an update package without --version."
                : UpdateInstaller.CheckPackageVersion(packagePath, installDir, expectedVersion);
            if (versionError is not null)
            {
                Console.Error.WriteLine(versionError);
                return 6;
            }
        }

        WaitForProcess(waitForPid);

        // Replacing a locked DLL or executable half-way would leave a broken install,
        // so check first and stop cleanly while the old install is still intact.
        string? lockedFile = UpdateInstaller.FindLockedFile(packagePath, installDir);
        // After the first check, this polls up to 20 more times one second apart, so about 20 s in
        // total before giving up with exit 7.
        for (int attempt = 0; lockedFile is not null && attempt < 20; attempt++)
        {
            Thread.Sleep(1000);
            lockedFile = UpdateInstaller.FindLockedFile(packagePath, installDir);
        }

        if (lockedFile is not null)
        {
            Console.Error.WriteLine(lockedFile + " is in use by another program (another launcher window?); the update was not applied.");
            string markerPath = Path.Combine(installDir, "update.locked");
            File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("O") + "\r\n" + lockedFile);
            RestartIfRequested();
            return 7;
        }

        // The environment variable adds a pause per step through the callback. A non-numeric or
        // non-positive value means no pause.
        int stepDelay = int.TryParse(Environment.GetEnvironmentVariable("FT_UPDATER_TEST_STEP_DELAY_MS"), out int delay) ? delay : 0;
        try
        {
            UpdateInstaller.Apply(packagePath, installDir, backupDir, expectedHash ?? string.Empty, stepDelay > 0 ? _ => Thread.Sleep(stepDelay) : null, expectedVersion);
            string markerPath = Path.Combine(installDir, "update.applied");
            File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("O") + "\r\n" + expectedVersion);
            RestartIfRequested();
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from Apply is printed and recorded with its full text in
            // update.rollback, and the run exits with 1.
            Console.Error.WriteLine(ex);
            string markerPath = Path.Combine(installDir, "update.rollback");
            File.WriteAllText(markerPath, $"{DateTimeOffset.UtcNow:O}\r\n{ex}");
            RestartIfRequested();
            return 1;
        }

        // This local function reads restartExe, restartArgs and installDir from Main. A blank or
        // nonexistent executable path is silently skipped.
        void RestartIfRequested()
        {
            if (string.IsNullOrWhiteSpace(restartExe) || !File.Exists(restartExe))
            {
                return;
            }

            Process.Start(
                new ProcessStartInfo(restartExe, restartArgs)
                {
                    UseShellExecute = true,
                    WorkingDirectory = installDir
                }
            );
        }
    }

    /// <summary>
    /// Waits at most 60 s and returns even if the process is still running. The ArgumentException
    /// from GetProcessById (no such process) and InvalidOperationException are swallowed, so a
    /// process that is already gone means no wait.
    /// </summary>
    internal static void WaitForProcess(int? processId)
    {
        if (processId is null)
        {
            return;
        }

        try
        {
            Process process = Process.GetProcessById(processId.Value);
            if (!process.HasExited)
            {
                process.WaitForExit(60_000);
            }
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Keys are case-insensitive, and a repeated key keeps its last value. Tokens not starting with
    /// "--" are skipped. A key followed by another "--" token, or by nothing, gets an empty value,
    /// which is how flags such as --allow-unverified-package are stored for ContainsKey.
    /// </summary>
    internal static Dictionary<string, string> ParseOptions(string[] args)
    {
        Dictionary<string, string> parsed = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            string key = arg[2..];
            // --restart takes the next token as the executable even if it starts with "--". Every
            // remaining token is quoted and joined into restart-args, and parsing stops. Example:
            // ["--restart","app.exe","--x","a b"] gives restart=app.exe and restart-args "\"--x\"
            // \"a b\"".
            if (key.Equals("restart", StringComparison.OrdinalIgnoreCase))
            {
                parsed[key] = i + 1 < args.Length ? args[++i] : string.Empty;
                if (i + 1 < args.Length)
                {
                    parsed["restart-args"] = string.Join(' ', args.Skip(i + 1).Select(QuoteArgument));
                }

                break;
            }

            parsed[key] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : string.Empty;
        }

        return parsed;
    }

    internal static string RequireOption(IDictionary<string, string> args, string key)
    {
        if (!args.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Missing --{key}.");
        }

        return value;
    }

    /// <summary>
    /// Quotes one argument by the Windows command-line rules. Backslashes before a quote are
    /// doubled and the quote escaped, so a\"b becomes "a\\\"b". Trailing backslashes are doubled so
    /// they do not escape the closing quote, so c:\dir\ becomes "c:\dir\\".
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
        escaped = Regex.Replace(escaped, @"(\\+)\z", "$1$1");
        return "\"" + escaped + "\"";
    }
}
