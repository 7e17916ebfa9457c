namespace SyneNix.Updater;

/// <summary>
/// A bare relative folder name, not a full path.
/// </summary>
public static class UpdateApplication
{
    /// <summary>Folder of the install where the launcher stages downloaded packages;
    /// it is not part of the install and stays out of the backup.</summary>
    public const string UpdatesDirectory = "updates";
}
