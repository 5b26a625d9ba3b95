/*
 * Handles the second step of a password login that left a pending two-factor sign-in. On GET it
 * sends an Email or Phone code through the matching IMFASender. On POST it checks the typed code
 * with SignInManager and redirects. Both handlers first fetch the pending user and send the
 * browser back to Login when there is none.
 */
using Jalralor.Sso.Models;
using Jalralor.Sso.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Jalralor.Sso.Areas.Identity.Pages.Account;

/// <summary>
/// The login's second step, for the provider that the two-factor pages stored: an Email or Phone code
/// is sent on GET and checked for that provider; otherwise an authenticator code, as the Identity UI does.
/// </summary>
[AllowAnonymous]
public class LoginWith2faModel : PageModel
{
    private readonly SignInManager<ApplicationUser> _signInManager;
    /// <summary>
    /// Every registered IMFASender; the GET handler picks one by its concrete type.
    /// </summary>
    private readonly IEnumerable<IMFASender> _mfaSenders;

    public LoginWith2faModel(SignInManager<ApplicationUser> signInManager, IEnumerable<IMFASender> mfaSenders)
    {
        _signInManager = signInManager;
        _mfaSenders = mfaSenders;
    }

    [BindProperty] public string Code { get; set; } = string.Empty;
    public string? ReturnUrl { get; set; }

    public async Task<IActionResult> OnGetAsync(string? returnUrl = null)
    {
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user == null)
        {
            return RedirectToPage("./Login");
        }

        ReturnUrl = returnUrl;
        // A fresh code is generated and sent on every GET of this page, so reloading it sends
        // another code; the authenticator provider sends nothing.
        if (user.TwoFactorsAuthenticationProvider is "Email" or "Phone")
        {
            var token = await _signInManager.UserManager.GenerateTwoFactorTokenAsync(user, user.TwoFactorsAuthenticationProvider);
            // First throws when no sender of the needed type is registered.
            if (user.TwoFactorsAuthenticationProvider == "Email")
                await _mfaSenders.First(sender => sender is EmailService).SendCode(token, user.Email!);
            else
                await _mfaSenders.First(sender => sender is SmsService).SendCode(token, user.PhoneNumber!);
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync(string? returnUrl = null)
    {
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user == null)
        {
            return RedirectToPage("./Login");
        }

        ReturnUrl = returnUrl;
        // Spaces and hyphens are dropped, so "123 456" and "123-456" are both checked as "123456".
        var code = Code.Replace(" ", string.Empty).Replace("-", string.Empty);
        // Both calls pass false, both for a persistent cookie and for remembering this browser.
        var result = user.TwoFactorsAuthenticationProvider is "Email" or "Phone"
            ? await _signInManager.TwoFactorSignInAsync(user.TwoFactorsAuthenticationProvider, code, false, false)
            : await _signInManager.TwoFactorAuthenticatorSignInAsync(code, false, false);
        if (result.Succeeded)
        {
            // LocalRedirect accepts only local URLs; with no returnUrl the user goes to the site
            // root.
            return LocalRedirect(returnUrl ?? "~/");
        }

        if (result.IsLockedOut)
        {
            return RedirectToPage("./Lockout");
        }

        // A wrong code that did not cause a lockout shows the form again with an error.
        ModelState.AddModelError(string.Empty, "Le code de vérification est invalide.");
        return Page();
    }
}
