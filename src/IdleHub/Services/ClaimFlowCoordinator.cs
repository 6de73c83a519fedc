/*
 * Decides once per login whether a user already has a dataset, gets an empty one, or may take over
 * legacy data. It returns true when the user ends up with a dataset.
 */
using System;

namespace IdleHub.Services;

public sealed class ClaimFlowCoordinator
{
    private readonly ILegacyDatasetMigrationService _migrationService;

    public ClaimFlowCoordinator(ILegacyDatasetMigrationService migrationService)
    {
        _migrationService = migrationService;
    }

    public bool EnsureUserDatasetProvisioned(
        Guid userId,
        Func<ClaimPromptOutcome> promptUser,
        out string? claimFailureMessage)
    {
        claimFailureMessage = null;

        if (_migrationService.UserDatasetExists(userId))
        {
            return true;
        }

        if (!_migrationService.LegacyDatasetHasRelevantData())
        {
            _migrationService.CreateEmptyUserDataset(userId);
            return true;
        }

        // The prompt runs only when no user dataset exists and the legacy data holds something
        // relevant.
        var outcome = promptUser();

        switch (outcome)
        {
            case ClaimPromptOutcome.LinkToAccount:
                if (_migrationService.ClaimLegacyDataset(userId))
                {
                    return true;
                }

                // A failed claim returns false plus a message saying nothing was changed and that
                // a retry can happen at the next login.
                claimFailureMessage =
                    "Não foi possível vincular os dados locais a esta conta. Nada foi alterado - você pode tentar novamente no próximo login.";
                return false;

            case ClaimPromptOutcome.StartEmpty:
                _migrationService.CreateEmptyUserDataset(userId);
                return true;

            // Any other outcome returns false with no message.
            default:
                return false;
        }
    }
}
