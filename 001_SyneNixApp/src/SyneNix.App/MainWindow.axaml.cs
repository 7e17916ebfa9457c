/*
 * Loads the window's markup, then applies desktop chrome to its layout and title bar, flagging
 * Linux.
 */
using SyneNix.App.Services;
using Avalonia.Controls;

namespace SyneNix.App;

public partial class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
        DesktopWindowChrome.Apply(this, WindowLayout, CustomTitleBar, OperatingSystem.IsLinux());
    }
}
