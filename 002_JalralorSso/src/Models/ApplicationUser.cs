using Microsoft.AspNetCore.Identity;

namespace Jalralor.Sso.Models;

public class ApplicationUser : IdentityUser
{
    /// <summary>
    /// The second factor chosen on the two-factor pages: "Email", "Phone" or "Authenticator".
    /// </summary>
    public string? TwoFactorsAuthenticationProvider { get; set; }
}
