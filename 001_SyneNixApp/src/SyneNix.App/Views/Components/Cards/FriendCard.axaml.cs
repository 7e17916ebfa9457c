using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Views.Components.Cards
{
    public class FriendCard : UserControl
    {
        public FriendCard()
        {
            InitializeComponent();
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
