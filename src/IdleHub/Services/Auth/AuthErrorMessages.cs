/*
 * Turns a backend error code into a Portuguese message for display, using one stateless switch
 * expression. Several session and token codes share a single re-login message. Any code not
 * listed, including null, falls through to a generic try-again message instead of throwing.
 */
namespace IdleHub.Services.Auth;

/// <summary>
/// Holds no fields or cache, so every call is an independent lookup that needs no setup.
/// </summary>
public static class AuthErrorMessages
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "invalid_credentials", or the code with a stray
    /// space, misses every arm and gets the generic message. The arms are distinct constants, so
    /// their order does not matter, but the discard must stay last because the compiler rejects
    /// arms after it. The 8-character minimum in the PASSWORD_TOO_SHORT text is literal and is not
    /// read from any setting.
    /// </summary>
    public static string For(string code) => code switch
    {
        "INVALID_CREDENTIALS" => "E-mail ou senha incorretos.",
        "EMAIL_NOT_VERIFIED" => "Confirme seu e-mail para continuar.",
        "VERIFICATION_CODE_EXPIRED" => "Este código expirou. Solicite um novo código.",
        "INVALID_VERIFICATION_CODE" => "Código inválido.",
        "TOO_MANY_ATTEMPTS" => "Muitas tentativas. Solicite um novo código.",
        "EMAIL_ALREADY_REGISTERED" => "Este e-mail já está cadastrado.",
        "INVALID_EMAIL_FORMAT" => "Informe um e-mail válido.",
        "PASSWORD_TOO_SHORT" => "A senha deve ter pelo menos 8 caracteres.",
        "PASSWORD_TOO_LONG" => "A senha é muito longa.",
        "PASSWORD_MISMATCH" => "As senhas não coincidem.",
        "RATE_LIMITED" => "Muitas tentativas. Aguarde um momento e tente novamente.",
        "NOT_AUTHENTICATED" or "REFRESH_TOKEN_EXPIRED" or "REFRESH_TOKEN_REVOKED" or "REFRESH_TOKEN_INVALID" => "Sessão expirada. Faça login novamente.",
        "TRIAL_EXPIRED" => "Seu período de teste expirou.",
        "NO_ACTIVE_ENTITLEMENT" => "Sua conta não possui uma assinatura ativa.",
        "DEVICE_LIMIT_REACHED" => "Limite de dispositivos do seu plano atingido. Remova outro dispositivo para continuar.",
        "DEVICE_REVOKED" => "Este dispositivo foi removido da conta.",
        "ENTITLEMENT_REQUIRED" => "Sua assinatura ou período de teste expirou.",
        "DEVICE_NOT_FOUND" => "Este dispositivo não foi encontrado na sua conta.",
        "PLAN_NOT_FOUND" => "Plano não encontrado.",
        "PLAN_INACTIVE" => "Este plano não está disponível no momento.",
        "PAYMENT_PROVIDER_UNAVAILABLE" => "Pagamentos indisponíveis no momento.",
        "ORDER_NOT_FOUND" => "Pedido não encontrado.",
        "SUBSCRIPTION_NOT_FOUND" => "Assinatura não encontrada.",
        "SUBSCRIPTION_ALREADY_INACTIVE" => "Esta assinatura já não está ativa.",
        "NETWORK_ERROR" => "Não foi possível conectar ao servidor IdleDock.",
        "DEVICE_SESSION_REVOKED" => "Sua conta foi conectada em outro dispositivo. Esta sessão foi encerrada.",
        "SESSION_INVALID" => "Sessão inválida. Faça login novamente.",
        "OFFLINE_GRACE_EXPIRED" => "Sua sessão offline expirou. Conecte-se à internet para validar novamente sua conta.",
        // Contexto de suporte.
        "SUPPORT_INVALID_NAME" => "Informe um nome válido.",
        "SUPPORT_INVALID_CATEGORY" => "Selecione uma categoria válida.",
        "SUPPORT_INVALID_MESSAGE" => "Informe uma mensagem válida.",
        "SUPPORT_DELIVERY_FAILED" => "Não foi possível enviar sua mensagem. Tente novamente.",
        "GOOGLE_APP_LOGIN_ATTEMPT_UNAVAILABLE" => "Não foi possível entrar com Google. Tente novamente.",
        _ => "Não foi possível concluir a operação. Tente novamente."
    };
}
