/*
 * Holds the required code typed to confirm an authenticator, plus the shared key and otpauth URI
 * shown alongside.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalralor.Sso.ViewModels;

public class EnableAuthenticatorViewModel
{
    [Required]
    public string Code { get; set; } = string.Empty;
    public string SharedKey { get; set; } = string.Empty;
    public string AuthenticatorUri { get; set; } = string.Empty;
}
