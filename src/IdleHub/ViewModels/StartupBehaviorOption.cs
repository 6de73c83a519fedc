using IdleHub.Models;

namespace IdleHub.ViewModels;

/// <summary>
/// Backing value for a startup-behavior combo option.
/// </summary>
public sealed record StartupBehaviorOption(StartupBehavior Value, string DisplayName);
