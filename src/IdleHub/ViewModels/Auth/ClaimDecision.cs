/*
 * Two choices for a claim: link to the account or start empty.
 */
namespace IdleHub.ViewModels.Auth;

public enum ClaimDecision
{
    LinkToAccount,
    StartEmpty
}
