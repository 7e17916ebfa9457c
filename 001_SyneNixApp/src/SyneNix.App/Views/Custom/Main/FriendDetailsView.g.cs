namespace SyneNix.App.Views.Custom.Main {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    
    
    public partial class FriendDetailsView : Avalonia.Controls.UserControl {
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal Avalonia.Controls.ScrollViewer FriendScroll;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal Avalonia.Controls.TextBlock FriendName;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal Avalonia.Controls.ItemsControl FriendFacts;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal Avalonia.Controls.ItemsControl FriendServerList;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal Avalonia.Controls.ItemsControl FriendBuildList;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        internal SyneNix.App.Views.Components.States.EmptyPanel FriendMissingPanel;
        
        public FriendDetailsView() {
            this.InitializeComponent();
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            this.FriendScroll = this.FindControl<Avalonia.Controls.ScrollViewer>("FriendScroll");
            this.FriendBackButton = this.FindControl<Avalonia.Controls.Button>("FriendBackButton");
            this.FriendName = this.FindControl<Avalonia.Controls.TextBlock>("FriendName");
            this.FriendRemoveButton = this.FindControl<Avalonia.Controls.Button>("FriendRemoveButton");
            this.FriendWriteButton = this.FindControl<Avalonia.Controls.Button>("FriendWriteButton");
            this.FriendFacts = this.FindControl<Avalonia.Controls.ItemsControl>("FriendFacts");
            this.FriendServerList = this.FindControl<Avalonia.Controls.ItemsControl>("FriendServerList");
            this.FriendBuildList = this.FindControl<Avalonia.Controls.ItemsControl>("FriendBuildList");
            this.FriendMissingPanel = this.FindControl<SyneNix.App.Views.Components.States.EmptyPanel>("FriendMissingPanel");
        }
    }
}
