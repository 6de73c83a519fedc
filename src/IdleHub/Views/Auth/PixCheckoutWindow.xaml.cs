/*
 * Shows the checkout for one order, opening it and starting status polling once the window has
 * loaded. The window closes itself when the view model reports the payment as confirmed, and
 * closing disposes the view model.
 */
using System.Windows;
using IdleHub.Services.Auth;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class PixCheckoutWindow : Window
{
    public PixCheckoutWindow(AuthSessionService authSession, OrderDto order)
    {
        ViewModel = new PixCheckoutViewModel(authSession, order);
        DataContext = ViewModel;
        InitializeComponent();

        // Keeps the window within the screen's work area so tall content isn't clipped.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);

        Loaded += (_, _) =>
        {
            ViewModel.OpenCheckoutCommand.Execute(null);
            ViewModel.StartPolling();
        };
        Closed += (_, _) => ViewModel.Dispose();
        ViewModel.PaymentConfirmed += (_, _) => Close();
    }

    public PixCheckoutViewModel ViewModel { get; }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
