using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Instances;

/// <summary>Настройки сборки: на широком окне две колонки, на узком — одна под другой.</summary>
public partial class InstanceSettingsSheet : UserControl
{
    /// <summary>Ширина, начиная с которой колонки стоят рядом.</summary>
    public const double TwoColumnMinWidth = 820;

    public InstanceSettingsSheet()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
    }

    private void Arrange(double width)
    {
        // A width of exactly 820 still gives two columns.
        bool isTwoColumn = width >= TwoColumnMinWidth;
        // Column 1 and row 1 are 24-pixel gaps. In single-column mode the gap moves to row 1, and
        // LaunchColumn drops to row 2 below it.
        Columns.ColumnDefinitions = isTwoColumn ? new ColumnDefinitions("*,24,*") : new ColumnDefinitions("*,0,0");
        Columns.RowDefinitions = isTwoColumn ? new RowDefinitions("Auto") : new RowDefinitions("Auto,24,Auto");
        Grid.SetColumn(LaunchColumn, isTwoColumn ? 2 : 0);
        Grid.SetRow(LaunchColumn, isTwoColumn ? 0 : 2);
    }
}
