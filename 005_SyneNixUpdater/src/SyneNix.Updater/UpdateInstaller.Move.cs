namespace SyneNix.Updater;

public static partial class UpdateInstaller
{
    /// <summary>Moves a file over its destination, retrying while another process
    /// (an antivirus scan, the exiting launcher) still holds either file.</summary>
    private static void MoveWithRetry(string source, string destination, int attempts)
    {
        // With attempts of 1 or less the move is tried once. Errors other than IOException or
        // UnauthorizedAccessException, and the error on the last attempt, propagate.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (attempt < attempts && ex is IOException or UnauthorizedAccessException)
            {
                // 250 ms between tries, so 20 attempts wait up to 4.75 s in all.
                Thread.Sleep(250);
            }
        }
    }
}
