namespace IdleHub.Models;

/// <summary>
/// Represents the visual theme of the application.
/// </summary>
public enum AppTheme
{
    Dark,
    Light,
    /// <summary>
    /// Members are numbered by position: Dark is 0, Light 1 and System 2. Reordering them changes
    /// these numbers.
    /// </summary>
    System
}
