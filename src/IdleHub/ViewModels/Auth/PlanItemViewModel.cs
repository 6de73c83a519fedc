/*
 * Turns one PlanDto into display texts for a plan card. Every string is computed once in the
 * constructor, and the item does not change afterwards.
 */
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels.Auth;

/// <summary>Item de plano exibido na tela de planos do Auth Service.</summary>
public sealed class PlanItemViewModel
{
    public PlanItemViewModel(PlanDto plan, bool isCurrentPlan)
    {
        Code = plan.Code;
        DisplayName = plan.DisplayName;
        Description = plan.Description;
        PriceText = FormatPrice(plan.Price, plan.Currency);
        DurationText = FormatDuration(plan.BillingInterval, plan.BillingIntervalCount);
        // Exactly one device uses the singular; any other count, including 0, uses the plural.
        DevicesText = plan.MaxActiveDevices == 1
            ? "1 dispositivo simultâneo"
            : $"{plan.MaxActiveDevices} dispositivos simultâneos";
        // Plans that allow more than one simultaneous device are the highlighted ones.
        IsHighlighted = plan.MaxActiveDevices > 1;
        IsCurrentPlan = isCurrentPlan;
    }

    public string Code { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string PriceText { get; }

    /// <summary>Descritivo da duracao do plano, ex: "por 1 mes".</summary>
    public string DurationText { get; }

    public string DevicesText { get; }

    public bool IsHighlighted { get; }

    /// <summary>Indica que este e o plano atual da assinatura do usuario.</summary>
    public bool IsCurrentPlan { get; }

    private static string FormatPrice(decimal price, string currency)
    {
        return currency == "BRL"
            ? $"R$ {price:0.00}"
            : $"{price:0.00} {currency}";
    }

    private static string FormatDuration(string billingInterval, int count)
    {
        // Maps the interval name and count to a Portuguese phrase; for example, ("Month", 3) gives
        // "por 3 meses". An unrecognized interval yields an empty string instead of an error.
        return billingInterval switch
        {
            "Day" => count == 1 ? "por 1 dia" : $"por {count} dias",
            "Week" => count == 1 ? "por 1 semana" : $"por {count} semanas",
            "Month" => count == 1 ? "por 1 mês" : $"por {count} meses",
            "Year" => count == 1 ? "por 1 ano" : $"por {count} anos",
            _ => string.Empty
        };
    }
}
