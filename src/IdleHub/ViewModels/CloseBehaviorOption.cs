using IdleHub.Models;

namespace IdleHub.ViewModels;

/// <summary>
/// Backing value for a close-behavior combo option.
/// </summary>
public sealed record CloseBehaviorOption(CloseBehavior Value, string DisplayName);
