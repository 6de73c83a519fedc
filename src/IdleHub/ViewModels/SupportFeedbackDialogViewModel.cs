/*
 * Collects a name, category and message for a support request, checks them, and sends them through
 * the auth session service, exposing busy, error and success flags for the view to bind to. Email
 * is prefilled from the signed-in user. The Close command only raises CloseRequested, so the host
 * decides how to close the dialog.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels;

public sealed partial class SupportFeedbackDialogViewModel : ObservableObject
{
    private readonly AuthSessionService _authSession;

    public IReadOnlyList<SupportFeedbackCategoryOption> Categories { get; } =
    [
        new("Suggestion", "Sugestão de melhoria"),
        new("Problem", "Problema"),
        new("Question", "Dúvida"),
        new("Other", "Outro")
    ];

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private SupportFeedbackCategoryOption selectedCategory;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isSuccess;

    public SupportFeedbackDialogViewModel(AuthSessionService authSession)
    {
        _authSession = authSession;
        // With no current user the email starts empty; setting the field directly raises no change
        // notification during construction.
        email = _authSession.CurrentUser?.Email ?? string.Empty;
        // Defaults to the first option, Suggestion, so SelectedCategory holds a value at submit
        // unless the view clears it.
        selectedCategory = Categories[0];
    }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Stops a second submit, for example from a double click, while one is still awaiting the
        // service.
        if (IsBusy)
        {
            return;
        }

        // A name such as "  " trims to empty and is rejected, and only the trimmed text is sent.
        var trimmedName = Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            ErrorMessage = "Informe seu nome.";
            return;
        }

        var trimmedMessage = Message?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedMessage))
        {
            ErrorMessage = "Descreva sua sugestão, problema ou dúvida.";
            return;
        }

        IsBusy = true;
        // Clears any earlier validation message before the call, so a success leaves no stale
        // error behind.
        ErrorMessage = string.Empty;
        try
        {
            var result = await _authSession.SubmitSupportFeedbackAsync(
                trimmedName,
                SelectedCategory.Value,
                trimmedMessage);

            if (result.Success)
            {
                IsSuccess = true;
                return;
            }

            // Failed results map their error code to user text; exceptions from the call are not
            // caught here, but finally still resets IsBusy.
            ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
