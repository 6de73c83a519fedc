/*
 * Carries the account a deletion confirmation refers to. It sits beside a record that pairs a
 * group id with its display name.
 */
namespace IdleHub.ViewModels;

public sealed record AccountGroupOption(string Id, string Name);

public sealed class DeleteAccountConfirmationViewModel
{
    public DeleteAccountConfirmationViewModel(AccountProfileItemViewModel account)
    {
        Account = account;
    }

    public AccountProfileItemViewModel Account { get; }
}
