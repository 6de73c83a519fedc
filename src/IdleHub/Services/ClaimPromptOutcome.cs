/*
 * Outcomes of a claim prompt: cancel, link to the account, or start empty.
 */
namespace IdleHub.Services;

public enum ClaimPromptOutcome
{
    Cancelled,
    LinkToAccount,
    StartEmpty
}
