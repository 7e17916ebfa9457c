/*
 * Represents one icon choice with its value, label and preview brush. Choosing it runs a callback
 * supplied by whoever created it. IsSelected is plain observable state with no behavior of its own
 * here.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SyneNix.App.ViewModels.Components.Instances;

/// <summary>One selectable icon choice.</summary>
public sealed partial class IconChoiceViewModel : ObservableObject
{
    private readonly Action _choose;
    public IconChoiceViewModel(string value, string label, IBrush swatch, Action choose)
    {
        _choose = choose;
        Value = value;
        Label = label;
        Swatch = swatch;
    }

    /// <summary>The icon name.</summary>
    public string Value { get; }
    public string Label { get; }
    public IBrush Swatch { get; }

    [ObservableProperty] public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Choose()
        => _choose();
}
