/*
 * Immutable record carrying a name, a category and a message as plain strings.
 */
using System.Net.Http;

namespace IdleHub.Services.Auth;

public sealed record SupportFeedbackRequestDto(
    string Name,
    string Category,
    string Message);
