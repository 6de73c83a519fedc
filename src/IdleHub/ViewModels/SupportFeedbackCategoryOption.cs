/*
 * Pairs a support feedback category's stored value with its display name.
 */
namespace IdleHub.ViewModels;

public sealed record SupportFeedbackCategoryOption(string Value, string DisplayName);
