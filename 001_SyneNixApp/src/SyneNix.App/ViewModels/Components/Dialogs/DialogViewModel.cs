/*
 * Drives a dialog whose outcome is a task that completes once, with either a confirmed result or
 * the cancelled result. Each requested option and check is wrapped in a child view model. Options
 * share one group name and call back into their owner on every selection change. The owner then
 * recomputes danger, the confirm label and whether confirming is allowed. Confirm trims and
 * validates any input before completing, and it reports only checks that are both checked and
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Dialogs;

namespace SyneNix.App.ViewModels.Components.Dialogs;

/// <summary>
/// Presentation model for a generic dialog: a title, an optional message, optional
/// secondary details, an optional "don't show again" toggle, an optional one-line input,
/// a set of exclusive options for decision dialogs, and a configurable Confirm/Cancel
/// pair.
/// </summary>
public sealed partial class DialogViewModel : ObservableObject
{
    private readonly DialogRequest _request;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not resume inside the command
    /// handler. TrySetResult makes later Confirm or Cancel calls no-ops once a result exists.
    /// </summary>
    private readonly TaskCompletionSource<DialogResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ObservableCollection<DialogOptionViewModel> Options { get; } = [];

    public ObservableCollection<DialogCheckViewModel> Checks { get; } = [];

    public DialogViewModel(DialogRequest request)
    {
        _request = request;
        // A fresh dash-free GUID gives this dialog's options a group name distinct from every
        // other dialog instance.
        GroupName = "dialog-" + Guid.NewGuid().ToString("N");
        foreach (var option in request.Options)
            Options.Add(new DialogOptionViewModel(option, this));
        foreach (var check in request.Checks)
            Checks.Add(new DialogCheckViewModel(check));
        // Prefer the requested default only if it is enabled, else the first enabled option. If
        // none is enabled, nothing is selected and CanConfirm stays false. Setting IsSelected runs
        // the option's hook, which clears the others and notifies this owner.
        var selected = Options.FirstOrDefault(option => option.Id == request.DefaultOptionId && option.IsEnabled)
                       ?? Options.FirstOrDefault(option => option.IsEnabled);
        if (selected is not null)
            selected.IsSelected = true;
        InputText = request.InputText;
    }

    public string GroupName { get; }

    public string Title => _request.Title;
    public string? Message => _request.Message;
    public bool HasMessage => !string.IsNullOrWhiteSpace(_request.Message);

    public IReadOnlyList<string> Details => _request.Details;
    public bool HasDetails => _request.Details.Count > 0;

    public string CancelText => _request.CancelText;
    public bool HasOptions => Options.Count > 0;
    public bool HasChecks => Checks.Count > 0;

    public string? RememberText => _request.RememberText;
    public bool HasRemember => _request.RememberText is not null;
    public string? AcknowledgeText => _request.AcknowledgeText;

    public string? InputLabel => _request.InputLabel;
    public bool HasInput => _request.InputLabel is not null;
    public int InputMaxLength => _request.InputMaxLength;
    /// <summary>The mask glyph when the input is secret; <c>\0</c> (no masking) otherwise.</summary>
    public char InputPasswordChar => _request.InputIsSecret ? '●' : '\0';

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    public partial string InputText { get; set; } = string.Empty;

    [ObservableProperty] public partial string? InputError { get; private set; }

    [ObservableProperty] public partial bool Remember { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    public partial bool Acknowledged { get; set; }

    public DialogOptionViewModel? SelectedOption => Options.FirstOrDefault(option => option.IsSelected);

    /// <summary>
    /// A danger option selected in an ordinary request makes the dialog dangerous. Acknowledgement
    /// is then required only if the request supplied AcknowledgeText.
    /// </summary>
    public bool IsDanger => _request.IsDanger || SelectedOption?.IsDanger == true;

    public bool NeedsAcknowledge => _request.AcknowledgeText is not null && IsDanger;

    public string ConfirmText => SelectedOption?.ConfirmText ?? _request.ConfirmText;

    /// <summary>
    /// Example: with options present but all disabled, SelectedOption is null, so confirming is
    /// blocked. With a danger selection and AcknowledgeText set, Acknowledged must also be true.
    /// </summary>
    public bool CanConfirm => (!HasOptions || SelectedOption is not null) && (!NeedsAcknowledge || Acknowledged);

    public Task<DialogResult> Completion => _completion.Task;

    internal void OnOptionSelected()
    {
        OnPropertyChanged(nameof(SelectedOption));
        OnPropertyChanged(nameof(IsDanger));
        OnPropertyChanged(nameof(NeedsAcknowledge));
        OnPropertyChanged(nameof(ConfirmText));
        // Every selection change clears consent, so an acknowledgement given for one danger option
        // does not carry over to another.
        Acknowledged = false;
        NotifyCanConfirm();
    }

    private void NotifyCanConfirm()
    {
        OnPropertyChanged(nameof(CanConfirm));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Blocks direct calls while the command is disabled, and blocks confirming after the
        // dialog has already completed.
        if (!CanConfirm || _completion.Task.IsCompleted)
            return;
        string? text = null;
        if (HasInput)
        {
            text = InputText.Trim();
            // Validation sees the trimmed text. A non-null return is shown as InputError and keeps
            // the dialog open; the next edit clears it.
            var error = _request.Validate?.Invoke(text);
            if (error is not null)
            {
                InputError = error;
                return;
            }
        }
        // Remember is reported only when the request offered it. Checks carrying a disabled reason
        // are left out even if checked.
        _completion.TrySetResult(new DialogResult(true, SelectedOption?.Id, HasRemember && Remember, text,
            Checks.Where(check => check.IsChecked && check.IsEnabled).Select(check => check.Id).ToArray()));
    }

    [RelayCommand]
    private void Cancel() => _completion.TrySetResult(DialogResult.Cancelled);

    // Clear a stale validation error once the user edits the text.
    partial void OnInputTextChanged(string value)
        => InputError = null;

    partial void OnAcknowledgedChanged(bool value) => NotifyCanConfirm();
}

/// <summary>One toggle shown at the bottom of a dialog.</summary>
public sealed partial class DialogCheckViewModel : ObservableObject
{
    private readonly DialogCheck _check;

    public DialogCheckViewModel(DialogCheck check)
    {
        _check = check;
        // A check with a disabled reason always starts unchecked, whatever its requested default.
        IsChecked = check.IsChecked && check.DisabledReason is null;
    }

    public string Id => _check.Id;
    public string Title => _check.Title;
    public string? Description => _check.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(_check.Description);
    public string? DisabledReason => _check.DisabledReason;
    public bool IsEnabled => _check.DisabledReason is null;

    [ObservableProperty] public partial bool IsChecked { get; set; }

    partial void OnIsCheckedChanged(bool value)
    {
        // Reverts checking a disabled toggle. The nested set re-enters this hook with false and
        // stops there.
        if (value && !IsEnabled)
            IsChecked = false;
    }
}

/// <summary>A selectable option (decision dialogs), mutually exclusive within its dialog.</summary>
public sealed partial class DialogOptionViewModel : ObservableObject
{
    private readonly DialogOption _option;
    private readonly DialogViewModel _owner;

    public DialogOptionViewModel(DialogOption option, DialogViewModel owner)
    {
        _option = option;
        _owner = owner;
    }

    public string Id => _option.Id;
    public string Title => _option.Title;
    public string? Description => _option.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(_option.Description);
    public string? DisabledReason => _option.DisabledReason;
    public bool IsEnabled => _option.DisabledReason is null;
    public bool IsDanger => _option.IsDanger;
    public string? ConfirmText => _option.ConfirmText;
    public string GroupName => _owner.GroupName;

    [ObservableProperty] public partial bool IsSelected { get; set; }

    partial void OnIsSelectedChanged(bool value)
    {
        // A disabled option cannot stay selected. The reset re-enters this hook with false, which
        // still notifies the owner.
        if (value && !IsEnabled)
        {
            IsSelected = false;
            return;
        }
        // Selecting one option clears all others. Each one that actually changes notifies the
        // owner before this option does.
        if (value)
            foreach (var other in _owner.Options.Where(other => !ReferenceEquals(other, this)))
                other.IsSelected = false;
        _owner.OnOptionSelected();
    }
}
