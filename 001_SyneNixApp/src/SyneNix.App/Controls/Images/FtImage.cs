/*
 * Shows an image inside a templated Avalonia control and turns its source, its loading status and
 * its display options into pseudo-classes that the control template styles against. Class handlers
 * registered in the static constructor re-run UpdatePseudoClasses whenever a property those
 * classes read changes. The instance constructor sets the first set of classes. OnApplyTemplate
 * finds the template's "PART_Image" Image and pushes InterpolationMode onto it, so a mode set
 * before the template exists takes effect once it is applied. The visible state combines State
 * with Source, so a missing Source can read as empty even when State says otherwise.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace SyneNix.App.Controls.Images;

/// <summary>
/// Declares the fifteen pseudo-class names the template may target; UpdatePseudoClasses sets or
/// clears every one of them on each call, so a name added here also needs a matching Set call
/// there.
/// </summary>
[PseudoClasses(
    ":empty",
    ":loading",
    ":loaded",
    ":failed",
    ":has-source",
    ":preserve-source",
    ":show-placeholder",
    ":show-loading",
    ":show-error",
    ":show-error-message",
    ":retryable",
    ":custom-empty",
    ":custom-loading",
    ":custom-error",
    ":has-overlay")]
public sealed class FtImage : TemplatedControl
{
    /// <summary>
    /// Stays null until a template is applied and yields a "PART_Image" Image;
    /// ApplyInterpolationMode checks it before use.
    /// </summary>
    private Image? _imagePart;

    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<FtImage, IImage?>(nameof(Source));

    /// <summary>
    /// Defaults to Auto, which GetEffectiveState resolves to Empty or Loaded from Source, so
    /// callers that never set State still get a correct empty/loaded class.
    /// </summary>
    public static readonly StyledProperty<FtImageState> StateProperty =
        AvaloniaProperty.Register<FtImage, FtImageState>(nameof(State), FtImageState.Auto);

    /// <summary>
    /// Stretch, StretchDirection and BlendMode are only stored here; no code in this class reads
    /// them, so they reach the inner image only through template bindings.
    /// </summary>
    public static readonly StyledProperty<Stretch> StretchProperty =
        AvaloniaProperty.Register<FtImage, Stretch>(nameof(Stretch), Stretch.UniformToFill);

    public static readonly StyledProperty<StretchDirection> StretchDirectionProperty =
        AvaloniaProperty.Register<FtImage, StretchDirection>(nameof(StretchDirection), StretchDirection.Both);

    public static readonly StyledProperty<BitmapBlendingMode> BlendModeProperty =
        AvaloniaProperty.Register<FtImage, BitmapBlendingMode>(nameof(BlendMode), BitmapBlendingMode.Unspecified);

    /// <summary>
    /// The only option this class applies to the inner image in code, through
    /// ApplyInterpolationMode, rather than leaving it to pseudo-classes or bindings.
    /// </summary>
    public static readonly StyledProperty<BitmapInterpolationMode> InterpolationModeProperty =
        AvaloniaProperty.Register<FtImage, BitmapInterpolationMode>(
            nameof(InterpolationMode),
            BitmapInterpolationMode.HighQuality);

    public static readonly StyledProperty<Geometry?> PlaceholderIconProperty =
        AvaloniaProperty.Register<FtImage, Geometry?>(nameof(PlaceholderIcon));

    public static readonly StyledProperty<Geometry?> LoadingIconProperty =
        AvaloniaProperty.Register<FtImage, Geometry?>(nameof(LoadingIcon));

    public static readonly StyledProperty<Geometry?> ErrorIconProperty =
        AvaloniaProperty.Register<FtImage, Geometry?>(nameof(ErrorIcon));

    public static readonly StyledProperty<Geometry?> PlaceholderIconFillGeometryProperty =
        AvaloniaProperty.Register<FtImage, Geometry?>(nameof(PlaceholderIconFillGeometry));

    public static readonly StyledProperty<Geometry?> ErrorIconFillGeometryProperty =
        AvaloniaProperty.Register<FtImage, Geometry?>(nameof(ErrorIconFillGeometry));

    public static readonly StyledProperty<IBrush?> PlaceholderBackgroundProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(PlaceholderBackground));

    public static readonly StyledProperty<IBrush?> LoadingOverlayBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(LoadingOverlayBrush));

    public static readonly StyledProperty<IBrush?> ErrorBackgroundProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(ErrorBackground));

    public static readonly StyledProperty<IBrush?> PlaceholderIconBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(PlaceholderIconBrush));

    public static readonly StyledProperty<IBrush?> LoadingIconBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(LoadingIconBrush));

    public static readonly StyledProperty<IBrush?> ErrorIconBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(ErrorIconBrush));

    /// <summary>
    /// Not coerced, so any double, including zero or negative values, is stored as given.
    /// </summary>
    public static readonly StyledProperty<double> IndicatorSizeProperty =
        AvaloniaProperty.Register<FtImage, double>(nameof(IndicatorSize), 24d);

    /// <summary>
    /// The coerce callback keeps the value inside 0..1: setting 1.4 stores 1, setting -0.2 stores
    /// 0, and 0.62 is kept as is.
    /// </summary>
    public static readonly StyledProperty<double> SourceOpacityWhileLoadingProperty =
        AvaloniaProperty.Register<FtImage, double>(
            nameof(SourceOpacityWhileLoading),
            0.62d,
            coerce: (_, value) => Math.Clamp(value, 0d, 1d));

    public static readonly StyledProperty<bool> ShowPlaceholderWhenEmptyProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(ShowPlaceholderWhenEmpty), true);

    public static readonly StyledProperty<bool> ShowLoadingIndicatorProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(ShowLoadingIndicator), true);

    public static readonly StyledProperty<bool> ShowErrorIndicatorProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(ShowErrorIndicator), true);

    /// <summary>
    /// Defaults to true, which makes a fresh control carry :preserve-source from construction on.
    /// </summary>
    public static readonly StyledProperty<bool> PreserveSourceWhileLoadingProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(PreserveSourceWhileLoading), true);

    /// <summary>
    /// Off by default; even when on, :show-error-message also needs a non-blank ErrorMessage.
    /// </summary>
    public static readonly StyledProperty<bool> ShowErrorMessageProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(ShowErrorMessage), false);

    public static readonly StyledProperty<bool> ShowRetryButtonProperty =
        AvaloniaProperty.Register<FtImage, bool>(nameof(ShowRetryButton), false);

    /// <summary>
    /// Has a change handler because :show-error-message depends on its text, unlike
    /// AlternativeText, which feeds no pseudo-class.
    /// </summary>
    public static readonly StyledProperty<string?> ErrorMessageProperty =
        AvaloniaProperty.Register<FtImage, string?>(nameof(ErrorMessage));

    public static readonly StyledProperty<string?> AlternativeTextProperty =
        AvaloniaProperty.Register<FtImage, string?>(nameof(AlternativeText));

    public static readonly StyledProperty<object?> EmptyContentProperty =
        AvaloniaProperty.Register<FtImage, object?>(nameof(EmptyContent));

    public static readonly StyledProperty<IDataTemplate?> EmptyContentTemplateProperty =
        AvaloniaProperty.Register<FtImage, IDataTemplate?>(nameof(EmptyContentTemplate));

    public static readonly StyledProperty<object?> LoadingContentProperty =
        AvaloniaProperty.Register<FtImage, object?>(nameof(LoadingContent));

    public static readonly StyledProperty<IDataTemplate?> LoadingContentTemplateProperty =
        AvaloniaProperty.Register<FtImage, IDataTemplate?>(nameof(LoadingContentTemplate));

    public static readonly StyledProperty<object?> ErrorContentProperty =
        AvaloniaProperty.Register<FtImage, object?>(nameof(ErrorContent));

    public static readonly StyledProperty<IDataTemplate?> ErrorContentTemplateProperty =
        AvaloniaProperty.Register<FtImage, IDataTemplate?>(nameof(ErrorContentTemplate));

    public static readonly StyledProperty<object?> OverlayContentProperty =
        AvaloniaProperty.Register<FtImage, object?>(nameof(OverlayContent));

    public static readonly StyledProperty<IDataTemplate?> OverlayContentTemplateProperty =
        AvaloniaProperty.Register<FtImage, IDataTemplate?>(nameof(OverlayContentTemplate));

    /// <summary>
    /// :retryable needs both this command and ShowRetryButton; RetryCommandParameter has no change
    /// handler because no pseudo-class reads it.
    /// </summary>
    public static readonly StyledProperty<ICommand?> RetryCommandProperty =
        AvaloniaProperty.Register<FtImage, ICommand?>(nameof(RetryCommand));

    public static readonly StyledProperty<object?> RetryCommandParameterProperty =
        AvaloniaProperty.Register<FtImage, object?>(nameof(RetryCommandParameter));

    public static readonly StyledProperty<IBrush?> LoadingHighlightBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(LoadingHighlightBrush));

    public static readonly StyledProperty<IBrush?> LoadingSpinnerBrushProperty =
        AvaloniaProperty.Register<FtImage, IBrush?>(nameof(LoadingSpinnerBrush));

    /// <summary>
    /// Runs once for the type, and the handlers apply to every instance. Each property that
    /// UpdatePseudoClasses reads has a handler here; a property added to that method without a
    /// handler would leave its class stale until some other listed property changes. Brushes,
    /// icons, sizes and content templates have none because they affect no class.
    /// </summary>
    static FtImage()
    {
        SourceProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        StateProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        // Routed to ApplyInterpolationMode instead of UpdatePseudoClasses, since this value is set
        // on the inner image and no pseudo-class depends on it.
        InterpolationModeProperty.Changed.AddClassHandler<FtImage>((control, _) => control.ApplyInterpolationMode());
        PreserveSourceWhileLoadingProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ShowPlaceholderWhenEmptyProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ShowLoadingIndicatorProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ShowErrorIndicatorProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ShowErrorMessageProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ShowRetryButtonProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        RetryCommandProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        EmptyContentProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        LoadingContentProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ErrorContentProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        ErrorMessageProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
        OverlayContentProperty.Changed.AddClassHandler<FtImage>((control, _) => control.UpdatePseudoClasses());
    }

    /// <summary>
    /// Changed handlers fire only on changes, so default values would otherwise never appear as
    /// classes. A new control with no Source starts with :empty, :preserve-source,
    /// :show-placeholder, :show-loading and :show-error.
    /// </summary>
    public FtImage()
    {
        UpdatePseudoClasses();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Re-run on every template application, so a replaced template swaps in its own image
        // part; if the part is absent the field becomes null and interpolation updates are
        // skipped.
        _imagePart = e.NameScope.Find<Image>("PART_Image");
        // The freshly created Image has no interpolation mode set yet, so the current value is
        // pushed now; this covers values set before the template existed.
        ApplyInterpolationMode();
    }

    /// <summary>
    /// Changing Source can flip the effective state between Empty and Loaded when State is Auto or
    /// Loaded, and it always updates :has-source.
    /// </summary>
    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public FtImageState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public Stretch Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public StretchDirection StretchDirection
    {
        get => GetValue(StretchDirectionProperty);
        set => SetValue(StretchDirectionProperty, value);
    }

    public BitmapBlendingMode BlendMode
    {
        get => GetValue(BlendModeProperty);
        set => SetValue(BlendModeProperty, value);
    }

    public BitmapInterpolationMode InterpolationMode
    {
        get => GetValue(InterpolationModeProperty);
        set => SetValue(InterpolationModeProperty, value);
    }

    public Geometry? PlaceholderIcon
    {
        get => GetValue(PlaceholderIconProperty);
        set => SetValue(PlaceholderIconProperty, value);
    }

    public Geometry? LoadingIcon
    {
        get => GetValue(LoadingIconProperty);
        set => SetValue(LoadingIconProperty, value);
    }

    public Geometry? ErrorIcon
    {
        get => GetValue(ErrorIconProperty);
        set => SetValue(ErrorIconProperty, value);
    }

    public Geometry? PlaceholderIconFillGeometry
    {
        get => GetValue(PlaceholderIconFillGeometryProperty);
        set => SetValue(PlaceholderIconFillGeometryProperty, value);
    }

    public Geometry? ErrorIconFillGeometry
    {
        get => GetValue(ErrorIconFillGeometryProperty);
        set => SetValue(ErrorIconFillGeometryProperty, value);
    }

    public IBrush? PlaceholderBackground
    {
        get => GetValue(PlaceholderBackgroundProperty);
        set => SetValue(PlaceholderBackgroundProperty, value);
    }

    public IBrush? LoadingOverlayBrush
    {
        get => GetValue(LoadingOverlayBrushProperty);
        set => SetValue(LoadingOverlayBrushProperty, value);
    }

    public IBrush? ErrorBackground
    {
        get => GetValue(ErrorBackgroundProperty);
        set => SetValue(ErrorBackgroundProperty, value);
    }

    public IBrush? PlaceholderIconBrush
    {
        get => GetValue(PlaceholderIconBrushProperty);
        set => SetValue(PlaceholderIconBrushProperty, value);
    }

    public IBrush? LoadingIconBrush
    {
        get => GetValue(LoadingIconBrushProperty);
        set => SetValue(LoadingIconBrushProperty, value);
    }

    public IBrush? ErrorIconBrush
    {
        get => GetValue(ErrorIconBrushProperty);
        set => SetValue(ErrorIconBrushProperty, value);
    }

    public double IndicatorSize
    {
        get => GetValue(IndicatorSizeProperty);
        set => SetValue(IndicatorSizeProperty, value);
    }

    public double SourceOpacityWhileLoading
    {
        get => GetValue(SourceOpacityWhileLoadingProperty);
        set => SetValue(SourceOpacityWhileLoadingProperty, value);
    }

    public bool ShowPlaceholderWhenEmpty
    {
        get => GetValue(ShowPlaceholderWhenEmptyProperty);
        set => SetValue(ShowPlaceholderWhenEmptyProperty, value);
    }

    public bool ShowLoadingIndicator
    {
        get => GetValue(ShowLoadingIndicatorProperty);
        set => SetValue(ShowLoadingIndicatorProperty, value);
    }

    public bool ShowErrorIndicator
    {
        get => GetValue(ShowErrorIndicatorProperty);
        set => SetValue(ShowErrorIndicatorProperty, value);
    }

    public bool PreserveSourceWhileLoading
    {
        get => GetValue(PreserveSourceWhileLoadingProperty);
        set => SetValue(PreserveSourceWhileLoadingProperty, value);
    }

    public bool ShowErrorMessage
    {
        get => GetValue(ShowErrorMessageProperty);
        set => SetValue(ShowErrorMessageProperty, value);
    }

    public bool ShowRetryButton
    {
        get => GetValue(ShowRetryButtonProperty);
        set => SetValue(ShowRetryButtonProperty, value);
    }

    public string? ErrorMessage
    {
        get => GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    public string? AlternativeText
    {
        get => GetValue(AlternativeTextProperty);
        set => SetValue(AlternativeTextProperty, value);
    }

    public object? EmptyContent
    {
        get => GetValue(EmptyContentProperty);
        set => SetValue(EmptyContentProperty, value);
    }

    public IDataTemplate? EmptyContentTemplate
    {
        get => GetValue(EmptyContentTemplateProperty);
        set => SetValue(EmptyContentTemplateProperty, value);
    }

    public object? LoadingContent
    {
        get => GetValue(LoadingContentProperty);
        set => SetValue(LoadingContentProperty, value);
    }

    public IDataTemplate? LoadingContentTemplate
    {
        get => GetValue(LoadingContentTemplateProperty);
        set => SetValue(LoadingContentTemplateProperty, value);
    }

    public object? ErrorContent
    {
        get => GetValue(ErrorContentProperty);
        set => SetValue(ErrorContentProperty, value);
    }

    public IDataTemplate? ErrorContentTemplate
    {
        get => GetValue(ErrorContentTemplateProperty);
        set => SetValue(ErrorContentTemplateProperty, value);
    }

    public object? OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    public IDataTemplate? OverlayContentTemplate
    {
        get => GetValue(OverlayContentTemplateProperty);
        set => SetValue(OverlayContentTemplateProperty, value);
    }

    public ICommand? RetryCommand
    {
        get => GetValue(RetryCommandProperty);
        set => SetValue(RetryCommandProperty, value);
    }

    public object? RetryCommandParameter
    {
        get => GetValue(RetryCommandParameterProperty);
        set => SetValue(RetryCommandParameterProperty, value);
    }

    public IBrush? LoadingHighlightBrush
    {
        get => GetValue(LoadingHighlightBrushProperty);
        set => SetValue(LoadingHighlightBrushProperty, value);
    }

    public IBrush? LoadingSpinnerBrush
    {
        get => GetValue(LoadingSpinnerBrushProperty);
        set => SetValue(LoadingSpinnerBrushProperty, value);
    }

    /// <summary>
    /// Sets the RenderOptions attached value on the inner Image; before a template is applied it
    /// returns quietly and leaves the work to OnApplyTemplate.
    /// </summary>
    private void ApplyInterpolationMode()
    {
        if (_imagePart == null)
            return;

        RenderOptions.SetBitmapInterpolationMode(_imagePart, InterpolationMode);
    }

    /// <summary>
    /// Auto resolves by Source: null gives Empty, otherwise Loaded. Loaded with a null Source is
    /// downgraded to Empty, so State=Loaded with no image shows :empty, not :loaded. Every other
    /// value passes through unchanged, so Loading or Failed with a null Source keeps that state.
    /// Because Auto never survives, at most one of the four state classes is set.
    /// </summary>
    private FtImageState GetEffectiveState()
    {
        return State switch
        {
            FtImageState.Auto => Source == null ? FtImageState.Empty : FtImageState.Loaded,
            FtImageState.Loaded => Source == null ? FtImageState.Empty : State,
            _ => State
        };
    }

    private void UpdatePseudoClasses()
    {
        // Computed once, so the four state classes below all agree on a single value.
        var effectiveState = GetEffectiveState();
        // Kept separate from the state, so classes can combine: State=Loading with a preserved
        // image sets both :loading and :has-source.
        var hasSource = Source != null;

        PseudoClasses.Set(":empty", effectiveState == FtImageState.Empty);
        PseudoClasses.Set(":loading", effectiveState == FtImageState.Loading);
        PseudoClasses.Set(":loaded", effectiveState == FtImageState.Loaded);
        PseudoClasses.Set(":failed", effectiveState == FtImageState.Failed);
        PseudoClasses.Set(":has-source", hasSource);
        // These four flags are copied straight through whatever the state, leaving the template to
        // pair them, for example :loading with :show-loading.
        PseudoClasses.Set(":preserve-source", PreserveSourceWhileLoading);
        PseudoClasses.Set(":show-placeholder", ShowPlaceholderWhenEmpty);
        PseudoClasses.Set(":show-loading", ShowLoadingIndicator);
        PseudoClasses.Set(":show-error", ShowErrorIndicator);
        // A blank or whitespace-only message counts as none: ShowErrorMessage true with
        // ErrorMessage "  " leaves the class off.
        PseudoClasses.Set(":show-error-message", ShowErrorMessage && !string.IsNullOrWhiteSpace(ErrorMessage));
        // Both conditions are required, so a visible retry button without a command, or a command
        // with ShowRetryButton false, gives no :retryable.
        PseudoClasses.Set(":retryable", ShowRetryButton && RetryCommand != null);
        // The custom-content classes look only at content, not at templates: setting only
        // EmptyContentTemplate leaves :custom-empty off, and template changes trigger no update.
        PseudoClasses.Set(":custom-empty", EmptyContent != null);
        PseudoClasses.Set(":custom-loading", LoadingContent != null);
        PseudoClasses.Set(":custom-error", ErrorContent != null);
        PseudoClasses.Set(":has-overlay", OverlayContent != null);
    }
}
