/*
 * Declares reading and toggling whether startup registration is enabled.
 */
namespace IdleHub.Services;

public interface IStartupRegistrationService
{
    bool IsEnabled();
    void SetEnabled(bool enabled);
}
