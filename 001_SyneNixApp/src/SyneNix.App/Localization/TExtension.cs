using SyneNix.Core.Localization;
using System;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Localization;

/// <summary>Compiled XAML markup extension that resolves a localization key.</summary>
public sealed class TExtension : MarkupExtension
{
    public string Text { get; set; } = string.Empty;

    public TExtension()
    {
    }

    public TExtension(string text)
    {
        Text = text;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Loc.T(Text);
    }
}
