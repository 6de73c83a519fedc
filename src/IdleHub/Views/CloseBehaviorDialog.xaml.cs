/*
 * Dialog bound to its own view model that closes with true once the view model raises Accepted.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class CloseBehaviorDialog : Window
{
    public CloseBehaviorDialog()
    {
        ViewModel = new CloseBehaviorDialogViewModel();
        DataContext = ViewModel;
        InitializeComponent();
        ViewModel.Accepted += (_, _) => DialogResult = true;
    }

    public CloseBehaviorDialogViewModel ViewModel { get; }
}
