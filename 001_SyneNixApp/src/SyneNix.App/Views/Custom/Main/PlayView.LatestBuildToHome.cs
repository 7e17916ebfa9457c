/*
 * Shows a one-button flyout under the latest-build button; clicking that button passes the most
 * recently launched build to the view model's home-build command and then closes the flyout.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main
{
    public partial class PlayView : UserControl
    {
        /// <summary>
        /// Each build of this template yields a new single-row, four-column uniform grid with 12
        /// units between columns.
        /// </summary>
        private static readonly FuncTemplate<Panel?> DesignGridLayoutHost =
            new(() => new UniformGrid
            {
                Rows = 1,
                Columns = 4,
                ColumnSpacing = 12,
            });

        private void OnLatestBuildToHomeClick(object? sender, RoutedEventArgs e)
        {
            // A new flyout is created on every click, and the click handler below captures it so
            // it can close it.
            Flyout flyout = new();
            Button moveToHomeButton = new()
            {
                Classes =
                {
                    "ft-button",
                    "ft-ghost",
                    "ft-size-sm",
                },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                DataContext = (this.DataContext as PlayViewModel)?.LatestLaunchedBuild,
                [!AutomationProperties.NameProperty] = new Binding("Name") { Converter = LocFormat.Instance, ConverterParameter = "На главный экран: {0}" },
                Content = new StackPanel
                {
                    Spacing = 1,
                    Children =
                    {
                        new TextBlock
                        {
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            Classes =
                            {
                                "ft-caption",
                            },
                            [!TextBlock.TextProperty] = new Binding("LastPlayedAt"),
                        }
                    }
                }
            };
            moveToHomeButton.Click += (_, e) =>
                {
                    // Here DataContext is the view's, not the button's; the command runs only when
                    // both type checks pass.
                    if (e.Source is Button { DataContext: InstanceItemViewModel instance } && DataContext is PlayViewModel { } viewModel)
                    {
                        viewModel.ChooseHomeBuildCommand.Execute(instance);
                    }
                    // The flyout closes even when the command did not run.
                    flyout.Hide();
                };
            flyout.Content = moveToHomeButton;

            flyout.ShowAt(LatestBuildToHomeButton);
        }
    }
}
