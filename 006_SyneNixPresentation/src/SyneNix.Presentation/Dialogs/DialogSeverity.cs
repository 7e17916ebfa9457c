namespace SyneNix.Presentation.Dialogs;

/// <summary>
/// Represents dialog intent.
/// </summary>
public enum DialogSeverity
{
    /// <summary>
    /// Informational message.
    /// </summary>
    Information = 0,

    /// <summary>
    /// Warning message.
    /// </summary>
    Warning = 1,

    /// <summary>
    /// Error message.
    /// </summary>
    Error = 2,

    /// <summary>
    /// Confirmation prompt.
    /// </summary>
    Confirmation = 3
}
