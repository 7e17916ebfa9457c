/*
 * Applies a theme pack by validating it and then, on Avalonia's UI thread, building a resource
 * dictionary and storing it under one named layer in AppearanceResources. A failed validation
 * result is returned unchanged, and ResetAsync removes that same layer.
 */
using Avalonia.Threading;
using SyneNix.Core.Common;
using SyneNix.Theming.Models;
using SyneNix.Theming.Services;

namespace SyneNix.Theming.Avalonia;

public sealed class AvaloniaThemeRuntimeService
    : IThemeRuntimeService
{
    /// <summary>
    /// Both applying and resetting use this key, so ResetAsync removes exactly the layer that
    /// ApplyThemeAsync set.
    /// </summary>
    public const string LayerName = "theme-pack";

    private IThemePackValidator validator;
    private IThemeResourceDictionaryBuilder resourceBuilder;

    public AvaloniaThemeRuntimeService(
        IThemePackValidator validator,
        IThemeResourceDictionaryBuilder resourceBuilder)
    {
        this.validator = validator;
        this.resourceBuilder = resourceBuilder;
    }

    public async Task<Result> ApplyThemeAsync(
        ThemePack themePack,
        CancellationToken cancellationToken)
    {
        Result validation = await
            this.validator
                .ValidateAsync(themePack, cancellationToken)
                .ConfigureAwait(false);

        if (!validation.Success)
            return validation;

        // This is the last cancellation check, because the UI-thread work below receives no token.
        cancellationToken.ThrowIfCancellationRequested();

        // Building and setting the resources are dispatched together so that both run on the UI
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var resources =
                this.resourceBuilder.Build(themePack);

            AppearanceResources.SetResources(
                LayerName,
                resources);
        });

        return Result.Ok();
    }

    public async Task ResetAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            AppearanceResources.RemoveLayer(LayerName);
        });
    }
}
