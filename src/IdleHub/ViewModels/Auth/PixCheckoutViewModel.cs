/*
 * Tracks one Pix order until it reaches a final status or the subscription becomes usable. Every
 * status change goes through ApplyStatus. One timer repeatedly fetches the order; once the order
 * reads "Paid", a second timer refreshes the entitlement until CanUseApplication becomes true.
 * Both timers and the manual check commands share IsBusy, so a tick or command that arrives while
 * a request is running is skipped. StartPolling must be called to begin order polling, and Dispose
 * stops both timers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace IdleHub.ViewModels.Auth;

/// <summary>
/// Tela de acompanhamento do pagamento Pix de um pedido.
///
/// Abre o <c>CheckoutUrl</c> fornecido pela API (onde o usuario pode pagar o Pix
/// em uma pagina externa do provedor) e faz polling do endpoint de pedido para
/// detectar a confirmacao do pagamento.
/// </summary>
public sealed partial class PixCheckoutViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Order polling gives up after 90 ticks of 4 seconds, about six minutes of automatic checking.
    /// </summary>
    private const int MaxPollAttempts = 90;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Activation polling stops after 30 ticks of 2 seconds, about one minute after the payment is
    /// confirmed.
    /// </summary>
    private const int MaxActivationPollAttempts = 30;
    private static readonly TimeSpan ActivationPollInterval = TimeSpan.FromSeconds(2);

    private readonly AuthSessionService _authSession;
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _activationTimer;

    /// <summary>
    /// Counts timer and manual order polls alike; only CheckNowAsync ever moves it back down.
    /// </summary>
    private int _pollAttempts;
    private int _activationPollAttempts;
    /// <summary>
    /// Set by StartPolling so that a second call does not start the timer again; cleared by
    /// StopPolling.
    /// </summary>
    private bool _isPolling;

    public event EventHandler? PaymentConfirmed;

    public PixCheckoutViewModel(AuthSessionService authSession, OrderDto order)
    {
        _authSession = authSession;
        OrderId = order.Id;
        PlanName = order.PlanName;
        // Only BRL gets the "R$" prefix; other currencies put the code after the amount, e.g. 29.9
        // in USD becomes "29.90 USD", using the current culture's decimal separator.
        PriceText = order.Currency == "BRL"
            ? $"R$ {order.Price:0.00}"
            : $"{order.Price:0.00} {order.Currency}";
        CheckoutUrl = order.CheckoutUrl;

        _pollTimer = new DispatcherTimer
        {
            Interval = PollInterval
        };
        // Each tick runs one order poll; PollOnceAsync skips the tick when a request is already
        // running or the order is terminal.
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();

        _activationTimer = new DispatcherTimer
        {
            Interval = ActivationPollInterval
        };
        _activationTimer.Tick += async (_, _) => await PollActivationOnceAsync();

        // The order's initial status sets the starting texts and IsTerminal; an order that is
        // already Paid goes straight to activation checking, and any non-Pending status keeps
        // StartPolling from starting the timer.
        ApplyStatus(order.Status);
    }

    public Guid OrderId { get; }

    public string PlanName { get; }

    public string PriceText { get; }

    public string CheckoutUrl { get; }

    [ObservableProperty]
    private string statusText = "Aguardando pagamento via Pix...";

    [ObservableProperty]
    private string statusDetailText = "Abra o link de pagamento e conclua o Pix. Esta tela é atualizada automaticamente.";

    [ObservableProperty]
    private string errorMessage = string.Empty;

    /// <summary>
    /// Indica que o pedido já chegou a um estado terminal (pago, cancelado, etc),
    /// interrompendo o polling.
    /// </summary>
    [ObservableProperty]
    private bool isTerminal;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Indica que o pagamento foi confirmado e estamos acompanhando a ativação
    /// da assinatura no servidor.
    /// </summary>
    [ObservableProperty]
    private bool isActivating;

    /// <summary>
    /// True quando o tempo de espera da ativacao acabou sem confirmar, mas
    /// mantemos o pedido visivel para o usuario nao ficar travado.
    /// </summary>
    [ObservableProperty]
    private bool activationTimedOut;

    public bool HasCheckoutUrl => !string.IsNullOrWhiteSpace(CheckoutUrl);

    [RelayCommand]
    private void OpenCheckout()
    {
        if (!HasCheckoutUrl)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the system's default handler, normally the browser;
            // without it Process.Start would try to run the URL as an executable file.
            Process.Start(new ProcessStartInfo
            {
                FileName = CheckoutUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            // A launch failure is reported through ErrorMessage instead of propagating; the next
            // successful order poll clears the message.
            ErrorMessage = "Não foi possível abrir o link de pagamento. Tente novamente.";
        }
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // After automatic polling has given up, _pollAttempts sits at 91. Pulling it back to 89
        // lets PollOnceAsync increment it to 90, which is still within the limit, so each manual
        // check makes one request without restarting the timer.
        if (_pollAttempts >= MaxPollAttempts)
        {
            _pollAttempts = MaxPollAttempts - 1;
        }

        await PollOnceAsync();
    }

    public void StartPolling()
    {
        // Terminal orders never restart polling, and the flag keeps repeated calls from stacking
        // timer starts.
        if (IsTerminal || _isPolling)
        {
            return;
        }

        _isPolling = true;
        _pollTimer.Start();
    }

    public void StopPolling()
    {
        _isPolling = false;
        _pollTimer.Stop();
    }

    private async Task PollOnceAsync()
    {
        if (IsBusy || IsTerminal)
        {
            return;
        }

        // The attempt is counted before the limit check, so with a limit of 90 the 91st call stops
        // the timer and shows the delayed-confirmation text instead of sending a request.
        _pollAttempts++;
        if (_pollAttempts > MaxPollAttempts)
        {
            StopPolling();
            StatusText = "Ainda não recebemos a confirmação";
            StatusDetailText = "Isso pode levar alguns minutos a mais em alguns bancos. Você pode continuar aguardando e verificar novamente mais tarde, sem perder este pedido.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _authSession.GetOrderAsync(OrderId);
            // Only a successful response changes state; a failed one leaves the status and error
            // text as they are but still uses up an attempt.
            if (result.Success)
            {
                ErrorMessage = string.Empty;
                ApplyStatus(result.Data.Status);
            }
            // Em caso de falha de rede transitória, apenas continua o polling.
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyStatus(string status)
    {
        // Every status except "Pending" counts as terminal, including unknown values that fall to
        // the default branch.
        IsTerminal = status != "Pending";

        switch (status)
        {
            case "Pending":
                StatusText = "Aguardando pagamento via Pix...";
                StatusDetailText = "Abra o link de pagamento e conclua o Pix. Esta tela é atualizada automaticamente.";
                break;
            // This branch sets no final detail text; BeginActivationPolling decides whether the
            // subscription is already usable or must be waited for.
            case "Paid":
                StopPolling();
                BeginActivationPolling();
                break;
            case "Failed":
                StatusText = "Pagamento não confirmado";
                StatusDetailText = "O pagamento não foi aprovado. Você pode voltar aos planos e tentar novamente.";
                StopPolling();
                break;
            case "Cancelled":
                StatusText = "Pedido cancelado";
                StatusDetailText = "Este pedido foi cancelado. Volte aos planos para gerar um novo pagamento.";
                StopPolling();
                break;
            case "Expired":
                StatusText = "Pedido expirado";
                StatusDetailText = "O prazo para pagamento deste pedido expirou. Volte aos planos para gerar um novo pagamento.";
                StopPolling();
                break;
            default:
                StatusText = "Não foi possível confirmar o status deste pedido";
                StatusDetailText = "Volte aos planos e tente novamente.";
                StopPolling();
                break;
        }
    }

    private void BeginActivationPolling()
    {
        StatusText = "Pagamento confirmado!";

        // If the cached entitlement already allows use, PaymentConfirmed fires at once and no
        // activation timer runs.
        var current = _authSession.CurrentEntitlement;
        if (current is not null && current.CanUseApplication)
        {
            StatusDetailText = "Sua assinatura já está ativa.";
            PaymentConfirmed?.Invoke(this, EventArgs.Empty);
            return;
        }

        IsActivating = true;
        ActivationTimedOut = false;
        StatusDetailText = "Ativando seu plano...";
        // Resetting the counter gives each activation phase the full 30 attempts.
        _activationPollAttempts = 0;
        _activationTimer.Start();
    }

    [RelayCommand]
    private async Task CheckActivationNowAsync()
    {
        // Manual checks apply only while activation is pending; they still work after a timeout
        // because IsActivating stays true then.
        if (IsBusy || !IsActivating)
        {
            return;
        }

        await PollActivationOnceAsync();
    }

    private async Task PollActivationOnceAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // The attempt is counted before the request, so a failing refresh still uses one up.
        _activationPollAttempts++;

        IsBusy = true;
        try
        {
            // The refresh is awaited before CurrentEntitlement is read, so the check sees whatever
            // entitlement the refresh left in the session.
            await _authSession.RefreshEntitlementAsync();
            var entitlement = _authSession.CurrentEntitlement;
            if (entitlement is not null && entitlement.CanUseApplication)
            {
                _activationTimer.Stop();
                IsActivating = false;
                ActivationTimedOut = false;
                StatusDetailText = "Sua assinatura já está ativa.";
                PaymentConfirmed?.Invoke(this, EventArgs.Empty);
                return;
            }

            // After 30 unsuccessful checks the timer stops but IsActivating stays true, so
            // CheckActivationNowAsync can still retry; every later failed manual check ends up
            // here again.
            if (_activationPollAttempts >= MaxActivationPollAttempts)
            {
                _activationTimer.Stop();
                ActivationTimedOut = true;
                StatusDetailText = "Pagamento confirmado, mas a ativação ainda está sendo processada.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stops both timers so that no further ticks call the session service after the view model is
    /// released.
    /// </summary>
    public void Dispose()
    {
        StopPolling();
        _activationTimer.Stop();
    }
}
