/*
 * Settings view code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace IdleHub.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
