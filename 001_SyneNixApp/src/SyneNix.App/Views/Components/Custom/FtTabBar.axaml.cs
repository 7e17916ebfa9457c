/*
 * A tab bar control that mirrors its own styled properties onto the inner TabsList control and
 * copies the list's selection back out. Outside changes flow down through OnPropertyChanged. User
 * picks flow up through OnTabsSelectionChanged, which writes SelectedItem and SelectedIndex,
 * raises SelectionChanged and runs SelectionChangedCommand. One shared flag keeps each direction
 * from echoing the other. InitializeComponent must run before ApplyCurrentProperties, because
 * TabsList is created there.
 */
using System;
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;

namespace SyneNix.App.Views.Components.Custom;

public partial class FtTabBar : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<FtTabBar, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<IDataTemplate?> ItemTemplateProperty =
        AvaloniaProperty.Register<FtTabBar, IDataTemplate?>(nameof(ItemTemplate));

    /// <summary>
    /// Binds two-way by default, so selections made in the list reach a bound source without extra
    /// binding setup.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<FtTabBar, object?>(
            nameof(SelectedItem),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<FtTabBar, int>(
            nameof(SelectedIndex),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> SelectionChangedCommandProperty =
        AvaloniaProperty.Register<FtTabBar, ICommand?>(nameof(SelectionChangedCommand));

    /// <summary>
    /// True only while OnTabsSelectionChanged writes the selection properties. This makes
    /// OnPropertyChanged skip those writes instead of pushing them back into TabsList.
    /// </summary>
    private bool _isSynchronizingSelection;
    /// <summary>
    /// Remembered so the next selection event can report which item was left.
    /// </summary>
    private object? _previousSelectedItem;

    public FtTabBar()
    {
        InitializeComponent();
        ApplyCurrentProperties();
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public IDataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public ICommand? SelectionChangedCommand
    {
        get => GetValue(SelectionChangedCommandProperty);
        set => SetValue(SelectionChangedCommandProperty, value);
    }

    public event EventHandler<FtTabSelectionChangedEventArgs>? SelectionChanged;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Changes can arrive before InitializeComponent has set TabsList. ApplyCurrentProperties
        // copies those values over afterwards.
        if (TabsList is null || _isSynchronizingSelection)
        {
            return;
        }

        if (change.Property == ItemsSourceProperty)
        {
            TabsList.ItemsSource = change.GetNewValue<IEnumerable?>();
            // A new source can drop the old selection, so one is picked again from the current
            // properties.
            EnsureValidSelection();
        }
        else if (change.Property == ItemTemplateProperty)
        {
            TabsList.ItemTemplate = change.GetNewValue<IDataTemplate?>();
        }
        else if (change.Property == SelectedItemProperty)
        {
            var selectedItem = change.GetNewValue<object?>();
            // Writing an equal item is skipped, so the list does not raise another selection
            // change for nothing.
            if (!Equals(TabsList.SelectedItem, selectedItem))
            {
                TabsList.SelectedItem = selectedItem;
            }
        }
        else if (change.Property == SelectedIndexProperty)
        {
            var selectedIndex = change.GetNewValue<int>();
            if (TabsList.SelectedIndex != selectedIndex)
            {
                TabsList.SelectedIndex = selectedIndex;
            }
        }
    }

    private void ApplyCurrentProperties()
    {
        TabsList.ItemsSource = ItemsSource;
        TabsList.ItemTemplate = ItemTemplate;
        TabsList.SelectedIndex = SelectedIndex;

        // The item is applied after the index, so a non-null SelectedItem takes priority over
        // SelectedIndex.
        if (SelectedItem is not null)
        {
            TabsList.SelectedItem = SelectedItem;
        }

        _previousSelectedItem = TabsList.SelectedItem;
    }

    private void EnsureValidSelection()
    {
        // With no items there is nothing valid to pick, so the selection is left untouched.
        if (TabsList.ItemCount <= 0)
        {
            return;
        }

        if (SelectedItem is not null)
        {
            TabsList.SelectedItem = SelectedItem;
            return;
        }

        // The index is clamped into range. With 3 items, an index of 5 becomes 2 and -1 becomes 0,
        // so the first tab is chosen when nothing was selected.
        TabsList.SelectedIndex = Math.Clamp(SelectedIndex, 0, TabsList.ItemCount - 1);
    }

    private void OnTabsSelectionChanged(
        object? sender,
        SelectionChangedEventArgs eventArgs)
    {
        if (_isSynchronizingSelection)
        {
            return;
        }

        var previousItem = _previousSelectedItem;
        var selectedItem = TabsList.SelectedItem;
        var selectedIndex = TabsList.SelectedIndex;

        // The flag stays set only around the two writes, so OnPropertyChanged ignores them. It is
        // cleared before the event and command run.
        _isSynchronizingSelection = true;
        SetCurrentValue(SelectedItemProperty, selectedItem);
        SetCurrentValue(SelectedIndexProperty, selectedIndex);
        _isSynchronizingSelection = false;
        // Updated before notifying, so a handler that changes the selection sees this item as the
        // previous one.
        _previousSelectedItem = selectedItem;

        var eventInfo = new FtTabSelectionChangedEventArgs(previousItem, selectedItem, selectedIndex);
        SelectionChanged?.Invoke(this, eventInfo);

        // The command gets the same arguments as the event. It does not run when it is unset or
        // when CanExecute returns false.
        if (SelectionChangedCommand?.CanExecute(eventInfo) == true)
        {
            SelectionChangedCommand.Execute(eventInfo);
        }
    }    
}
