/*
 * Rebuilds the mod body grid on every size change, so the side panel sits beside the description
 * when wide and beneath it when narrow.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Custom.Main;

public partial class ModDetailsView : UserControl
{
    const double StackBelow = 900; // width below which the side column stacks under the description

    public ModDetailsView()
    {
        InitializeComponent();

        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
    }

    void Arrange(double width)
    {
        var body = this.FindControl<Grid>("ModBody");
        var side = this.FindControl<StackPanel>("ModSide");
        // Leaves the layout unchanged if either named control is missing.
        if (body is null || side is null) return;

        var below = width < StackBelow;

        body.ColumnDefinitions = below
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("*,16,320");
        body.RowDefinitions = below
            ? new RowDefinitions("Auto,16,Auto")
            : new RowDefinitions("Auto");

        // At width 899 the panel goes to column 0, row 2. At width 900 it goes to column 2, row 0.
        Grid.SetColumn(side, below ? 0 : 2);
        Grid.SetRow(side, below ? 2 : 0);
    }
}
