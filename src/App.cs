using System;
using System.Windows;
using System.Windows.Controls;

namespace LorsaDex;

/// <summary>
/// The start: the main window with the Cleanup and Registry tabs, and the buttons that open the
/// Registry diagnostics and Driver updates windows over it.
/// </summary>
public static class App
{
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        var main = new Window { Title = "Cleanup & registry", Width = 1180, Height = 820, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var tools = new WrapPanel { Margin = new Thickness(12, 10, 12, 0) };
        void Open(string label, Func<Window> create)
        {
            var button = new Button { Content = label, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => { var window = create(); window.Owner = main; window.Show(); };
            tools.Children.Add(button);
        }
        Open("Registry diagnostics", () => new RegistryAudit());
        Open("Driver updates", () => new DriverWindow());
        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        root.Children.Add(new TabControl { Margin = new Thickness(12), Items = { new TabItem { Header = "Cleanup", Content = new CleanerWindow() }, new TabItem { Header = "Registry", Content = new RegistryWindow() } } });
        main.Content = root;
        app.Run(main);
    }
}
