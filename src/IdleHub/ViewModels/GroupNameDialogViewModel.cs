/*
 * Holds the name typed into a profile-naming dialog; the accept command trims it, shows a message
 * and stops if it is empty, and otherwise writes the trimmed name back, clears the message and
 * raises Accepted.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class GroupNameDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    public GroupNameDialogViewModel(string currentName = "")
    {
        name = currentName;
    }

    public event EventHandler? Accepted;

    [RelayCommand]
    private void Accept()
    {
        var value = Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            ValidationMessage = "Informe um nome para o perfil.";
            return;
        }

        Name = value;
        ValidationMessage = string.Empty;
        Accepted?.Invoke(this, EventArgs.Empty);
    }
}
