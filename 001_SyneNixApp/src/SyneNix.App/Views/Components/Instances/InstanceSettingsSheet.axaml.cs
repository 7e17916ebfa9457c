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
        bool two = width >= TwoColumnMinWidth;
        Columns.ColumnDefinitions = two ? new ColumnDefinitions("*,24,*") : new ColumnDefinitions("*,0,0");
        Columns.RowDefinitions = two ? new RowDefinitions("Auto") : new RowDefinitions("Auto,24,Auto");
        Grid.SetColumn(LaunchColumn, two ? 2 : 0);
        Grid.SetRow(LaunchColumn, two ? 0 : 2);
    }
}
