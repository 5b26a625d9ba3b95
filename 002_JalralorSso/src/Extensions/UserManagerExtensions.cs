/*
 * Extension methods on UserManager that tell whether one named second factor is in force. Each
 * asks whether two-factor is enabled for the user, then compares the user's stored provider with
 * "Email", "Phone" or "Authenticator".
 */
using Jalralor.Sso.Models;
using Microsoft.AspNetCore.Identity;

namespace Jalralor.Sso.Extensions;

/// <summary>
/// Which second factor is in force: 2FA on, with the provider that the two-factor pages stored.
/// </summary>
public static class UserManagerExtensions
{
    public static Task<bool> IsEmailProviderActivatedAsync(this UserManager<ApplicationUser> userManager, ApplicationUser user) =>
        IsProviderActivatedAsync(userManager, user, "Email");

    public static Task<bool> IsPhoneProviderActivatedAsync(this UserManager<ApplicationUser> userManager, ApplicationUser user) =>
        IsProviderActivatedAsync(userManager, user, "Phone");

    public static Task<bool> IsAuthenticatorActivatedAsync(this UserManager<ApplicationUser> userManager, ApplicationUser user) =>
        IsProviderActivatedAsync(userManager, user, "Authenticator");

    /// <summary>
    /// Both parts must hold: with 2FA off, every provider reports false even if one is stored. The
    /// string comparison is exact and case-sensitive.
    /// </summary>
    private static async Task<bool> IsProviderActivatedAsync(UserManager<ApplicationUser> userManager, ApplicationUser user, string provider) =>
        await userManager.GetTwoFactorEnabledAsync(user) && user.TwoFactorsAuthenticationProvider == provider;
}
