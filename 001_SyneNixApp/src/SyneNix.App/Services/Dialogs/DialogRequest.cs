using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Dialogs;

/// <summary>
/// Full description of one dialog. Immutable record, so a dialog can be built ad hoc at the call
/// site with object initializers while the service takes care of the modal presentation around it.
/// </summary>
public sealed record DialogRequest
{
    /// <summary>
    /// Title is the one member without a default: the required modifier makes the compiler reject
    /// an initializer that omits it. Any request with only a title is therefore complete and
    /// renders with the default confirm and cancel labels.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>One or two sentences saying what is about to happen and what it changes.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Expert output: the bail explanation, the exit code, the path. The question itself must read
    /// cleanly without it.
    /// </summary>
    public IReadOnlyList<string> Details { get; init; } = [];

    /// <summary>
    /// The verb on the affirming button — "Продолжить", "Удалить", "Починить установку". Never
    /// "Да" (copy rule: name the consequence, no yes/no-style buttons).
    /// </summary>
    public string ConfirmText { get; init; } = Loc.T("Продолжить");

    /// <summary>
    /// Property initializers run once per instance, so both default labels are looked up through
    /// Loc.T each time a request is created. A language switch therefore reaches the next dialog
    /// built, not only ones built after startup.
    /// </summary>
    public string CancelText { get; init; } = Loc.T("Отмена");

    /// <summary>
    /// Routes the affirming button through the theme's danger treatment. Set it for anything
    /// irreversible or destructive.
    /// </summary>
    public bool IsDanger { get; init; }

    /// <summary>
    /// Exclusive choices rendered in the dialog body. When any are given, the confirm button
    /// reports which one was picked (<see cref="DialogResult.OptionId"/>);
    /// <see cref="DefaultOptionId"/> — or the first option — comes preselected.
    /// </summary>
    public IReadOnlyList<DialogOption> Options { get; init; } = [];

    /// <summary>
    /// The <see cref="DialogOption.Id"/> preselected when the dialog opens. Null selects the first
    /// option. Ignored when <see cref="Options"/> is empty.
    /// </summary>
    public string? DefaultOptionId { get; init; }

    /// <summary>
    /// Things that must be ticked before the confirm button enables — the "I know what this
    /// changes" gate under dangerous actions.
    /// </summary>
    public IReadOnlyList<DialogCheck> Checks { get; init; } = [];

    /// <summary>
    /// When set, the text of the caller's "don't ask again" checkbox.
    /// </summary>
    public string? RememberText { get; init; }

    /// <summary>
    /// When set, the dialog offers only this close instead of the affirm/cancel pair, for notices
    /// with nothing to decide. When null the affirm/cancel pair renders.
    /// </summary>
    public string? AcknowledgeText { get; init; }

    /// <summary>
    /// When set, the dialog shows a single-line text field in its body, pre-seeded with
    /// <see cref="InputText"/>. Null shows no field.
    /// </summary>
    public string? InputLabel { get; init; }

    /// <summary>The initial value of the text field — empty when left out, which reads as "new".</summary>
    public string InputText { get; init; } = string.Empty;

    /// <summary>
    /// The field's cap, chars.
    /// </summary>
    public int InputMaxLength { get; init; } = 64;

    /// <summary>
    /// Masks the text field (password input). The typed value is returned in
    /// <see cref="DialogResult.Text"/> like any field; only the presentation masks it.
    /// </summary>
    public bool InputIsSecret { get; init; }

    /// <summary>
    /// When set, checks the field's text and returns a non-null message for a value the caller
    /// would reject.
    /// </summary>
    public Func<string, string?>? Validate { get; init; }
}
