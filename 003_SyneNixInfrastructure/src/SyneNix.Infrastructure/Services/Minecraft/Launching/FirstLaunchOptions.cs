namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

public static class FirstLaunchOptions
{
    public const string FileName = "options.txt";

    /// <summary>
    ///     Writes a default <c>options.txt</c> before the first launch, and only then: an existing file is left as it
    ///     is. Returns whether the file was written.
    /// </summary>
    public static bool Ensure(string gameDirectory)
    {
        var file = Path.Combine(gameDirectory, FileName);
        // An existing file is never touched, so the player's own settings survive.
        if (File.Exists(file))
        {
            return false;
        }

        // Creates the directory first so a fresh instance can be written to.
        Directory.CreateDirectory(gameDirectory);
        File.WriteAllText(file, "onboardAccessibility:false\nskipMultiplayerWarning:true\n");
        return true;
    }
}
