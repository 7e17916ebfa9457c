using SyneNix.Core.Localization;
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Localization;

/// <summary>Compiled XAML markup extension that resolves a localization key.</summary>
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Empty by default; the key is passed to Loc.T as it stands.
    /// </summary>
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
        // Returns a plain string, so the text is fixed once provided and is not a live binding.
        return Loc.T(Text);
    }

    /// <summary>The translated text as a binding, for code that assigns it through the <c>[!Property]</c> indexer.</summary>
    public BindingBase ToBinding() => new Binding { Source = Loc.T(Text) };
}
