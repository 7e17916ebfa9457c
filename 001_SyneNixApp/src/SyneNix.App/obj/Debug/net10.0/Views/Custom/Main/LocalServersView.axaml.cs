/*
 * Connects an Avalonia local-servers view to its XAML markup: it loads the markup, fills each
 * control field by looking it up by name, then keeps the server console scrolled to its newest
 * entry.
 */
#pragma warning disable CS0169, CS0649, CS1591, CA1416, NU1903
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace SyneNix.App.Views.Custom.Main;

public partial class LocalServersView : UserControl
{
    internal TextBlock LocalServerErrorText;
    internal TextBlock LocalServerStatusText;
    internal TextBlock ServerWizardStep;
    internal TextBox NewServerNameBox;
    internal NumericUpDown NewServerPortBox;
    internal ComboBox NewServerVersionBox;
    internal TextBlock ServerWizardSummary;
    internal CheckBox EulaCheck;
    internal TextBlock SelectedServerName;
    internal TextBlock SelectedServerState;
    internal SelectableTextBlock SelectedServerAddress;
    internal SelectableTextBlock OtherAddressesText;
    internal ScrollViewer ServerConsoleScroll;
    internal ItemsControl ServerConsoleList;
    internal TextBox ServerCommandBox;
    internal ItemsControl ServerBackupList;

    public LocalServersView()
    {
        // This must run before the subscription below, because ServerConsoleList stays unset until
        // the lookup fills it.
        InitializeComponent();
        // The scroll is posted at Background priority so layout can account for the new console
        // line first.
        ServerConsoleList.ItemsView.CollectionChanged += (_, _) =>
            Dispatcher.UIThread.Post(
                () => ServerConsoleScroll.ScrollToEnd(),
                DispatcherPriority.Background
            );
    }

    /// <summary>
    /// With loadXaml false, the markup is not loaded, but the name lookups still run.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        LocalServerErrorText = this.FindControl<Avalonia.Controls.TextBlock>("LocalServerErrorText");
        LocalServerStatusText = this.FindControl<Avalonia.Controls.TextBlock>("LocalServerStatusText");
        OpenServerWizardButton = this.FindControl<Avalonia.Controls.Button>("OpenServerWizardButton");
        ServerWizardStep = this.FindControl<Avalonia.Controls.TextBlock>("ServerWizardStep");
        NewServerNameBox = this.FindControl<Avalonia.Controls.TextBox>("NewServerNameBox");
        NewServerPortBox = this.FindControl<Avalonia.Controls.NumericUpDown>("NewServerPortBox");
        NewServerVersionBox = this.FindControl<Avalonia.Controls.ComboBox>("NewServerVersionBox");
        ServerWizardSummary = this.FindControl<Avalonia.Controls.TextBlock>("ServerWizardSummary");
        EulaCheck = this.FindControl<Avalonia.Controls.CheckBox>("EulaCheck");
        ServerWizardBackButton = this.FindControl<Avalonia.Controls.Button>("ServerWizardBackButton");
        ServerWizardNextButton = this.FindControl<Avalonia.Controls.Button>("ServerWizardNextButton");
        CreateServerButton = this.FindControl<Avalonia.Controls.Button>("CreateServerButton");
        SelectedServerName = this.FindControl<Avalonia.Controls.TextBlock>("SelectedServerName");
        SelectedServerState = this.FindControl<Avalonia.Controls.TextBlock>("SelectedServerState");
        SelectedServerAddress = this.FindControl<Avalonia.Controls.SelectableTextBlock>("SelectedServerAddress");
        OtherAddressesText = this.FindControl<Avalonia.Controls.SelectableTextBlock>("OtherAddressesText");
        StartServerButton = this.FindControl<Avalonia.Controls.Button>("StartServerButton");
        StopServerButton = this.FindControl<Avalonia.Controls.Button>("StopServerButton");
        ServerConsoleScroll = this.FindControl<Avalonia.Controls.ScrollViewer>("ServerConsoleScroll");
        ServerConsoleList = this.FindControl<Avalonia.Controls.ItemsControl>("ServerConsoleList");
        ServerCommandBox = this.FindControl<Avalonia.Controls.TextBox>("ServerCommandBox");
        SendServerCommandButton = this.FindControl<Avalonia.Controls.Button>("SendServerCommandButton");
        InviteFriendsButton = this.FindControl<Avalonia.Controls.Button>("InviteFriendsButton");
        CreateServerBackupButton = this.FindControl<Avalonia.Controls.Button>("CreateServerBackupButton");
        ServerBackupList = this.FindControl<Avalonia.Controls.ItemsControl>("ServerBackupList");
    }
}
