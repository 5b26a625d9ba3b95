// Stands in for Duende IdentityServer, which is not served here: the CIBA user validation contract.
using System.Security.Claims;

namespace Duende.IdentityServer.Validation;

/// <summary>
/// Resolves the user named by a CIBA request's login_hint.
/// </summary>
public interface IBackchannelAuthenticationUserValidator
{
    Task<BackchannelAuthenticationUserValidationResult> ValidateRequestAsync(BackchannelAuthenticationUserValidatorContext userValidatorContext);
}

public class BackchannelAuthenticationUserValidatorContext
{
    public string LoginHint { get; set; } = string.Empty;
}

/// <summary>
/// Either an Error or the Subject of the request.
/// </summary>
public class BackchannelAuthenticationUserValidationResult
{
    public string? Error { get; set; }
    public ClaimsPrincipal? Subject { get; set; }
}
