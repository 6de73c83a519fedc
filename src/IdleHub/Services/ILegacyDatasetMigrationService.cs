namespace IdleHub.Services;

/// <summary>
/// Each method is keyed by a user id. ClaimLegacyDataset reports its result as a bool, while
/// CreateEmptyUserDataset returns nothing to check.
/// </summary>
public interface ILegacyDatasetMigrationService
{
    /// <summary>
    /// True if the user already has a per user dataset.
    /// </summary>
    bool UserDatasetExists(Guid userId);

    /// <summary>
    /// True if the legacy dataset holds relevant data.
    /// </summary>
    bool LegacyDatasetHasRelevantData();

    /// <summary>
    /// Claims the legacy dataset for the given user.
    /// </summary>
    bool ClaimLegacyDataset(Guid userId);

    /// <summary>
    /// Creates a new empty dataset for the given user.
    /// </summary>
    void CreateEmptyUserDataset(Guid userId);
}
