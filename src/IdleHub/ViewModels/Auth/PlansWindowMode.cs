/*
 * Display modes for the plans window: normal or paywall.
 */
namespace IdleHub.ViewModels.Auth;

public enum PlansWindowMode
{
    Normal,
    Paywall
}
