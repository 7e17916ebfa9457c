namespace SyneNix.App.Services.Dialogs;

/// <summary>
/// The outcome of one dialog. The default (see <see cref="Cancelled" />) is what every dismissal
/// path gives back — Escape, the close button — so a caller that bails on !Confirmed never acts on
/// a dismissal.
/// </summary>
/// <param name="Confirmed">Did the user leave by the dialog's affirming action?</param>
/// <param name="OptionId">The chosen <see cref="DialogOption.Id"/>, when the request had options.</param>
/// <param name="Remember">The request's <c>Remember</c> checkbox state.</param>
/// <param name="Text">The submitted text-field value, when the request had <c>InputLabel</c>.</param>
/// <param name="CheckedIds">Which <see cref="DialogCheck.Id"/>s were ticked — all, for a confirmed result with checks.</param>
public sealed record DialogResult(
    bool Confirmed,
    string? OptionId = null,
    bool Remember = false,
    string? Text = null,
    IReadOnlyList<string>? CheckedIds = null)
{
    /// <summary>
    /// One shared instance serves every dismissal. Record value equality compares members, so any
    /// new(false) with the remaining defaults also equals Cancelled.
    /// </summary>
    public static DialogResult Cancelled { get; } = new(false);
}
