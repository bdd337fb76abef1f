/*
 * Window that binds its view to a new DriverViewModel on construction.
 */
using System.Windows;

namespace LorsaDex;

public partial class DriverWindow : Window
{
    public DriverWindow()
    {
        InitializeComponent();
        DataContext = new DriverViewModel();
    }
}
