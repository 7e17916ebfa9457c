using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace SyneNix.App.Views.Components.States;

public class EmptyState : UserControl
{
    public EmptyState()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
