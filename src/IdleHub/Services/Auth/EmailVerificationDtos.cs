/*
 * Plain records carrying the data of registration, code verification and resend calls;
 * verification also takes device details and can return a login session or an auto-login error
 * code.
 */
namespace IdleHub.Services.Auth;

public sealed record RegisterRequestDto(string Email, string Password, string ConfirmPassword);

public sealed record RegisterResponseDto(string Status, string MaskedEmail, int ResendCooldownSeconds);

public sealed record VerifyEmailRequestDto(
    string Email,
    string Code,
    string DeviceIdentifier,
    string DeviceName,
    string Platform);

public sealed record VerifyEmailResponseDto(string Status, LoginResponseDto? Session, string? AutoLoginErrorCode);

public sealed record ResendVerificationRequestDto(string Email);

public sealed record ResendVerificationResponseDto(string Status, int CooldownSeconds);
