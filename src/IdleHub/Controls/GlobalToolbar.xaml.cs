/*
 * Code-behind for the toolbar control; its constructor only builds the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;
using IdleHub.Services.Auth;
using IdleHub.ViewModels;
using System.Windows;

namespace IdleHub.Controls;

public partial class GlobalToolbar : UserControl
{
    public GlobalToolbar()
    {
        InitializeComponent();
    }
}
