/*
 * Prompts for a group name under a caller-supplied heading, prefilled with the current name;
 * Accepted closes it with true and Cancel with false.
 */
using System;
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class GroupNameDialog : Window
{
    public GroupNameDialog(string heading, string currentName = "")
    {
        ViewModel = new GroupNameDialogViewModel(currentName);
        DataContext = ViewModel;
        InitializeComponent();

        // Runs after InitializeComponent because the named elements exist only then.
        Title = heading;
        HeadingText.Text = heading;
        NameTextBox.Focus();
        // Selecting all the text means typing replaces the current name.
        NameTextBox.SelectAll();

        ViewModel.Accepted += OnAccepted;
    }

    public GroupNameDialogViewModel ViewModel { get; }

    private void OnAccepted(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
