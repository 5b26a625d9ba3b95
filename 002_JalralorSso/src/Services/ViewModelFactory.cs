/*
 * Builds the model for enabling an authenticator app for the signed-in user. It reads the user's
 * authenticator key, creating one when none exists, and returns it both grouped for typing and
 * inside an otpauth URI. It returns null when no user can be found.
 */
using System.Text.Encodings.Web;
using Jalralor.Sso.Models;
using Jalralor.Sso.ViewModels;
using Microsoft.AspNetCore.Identity;

namespace Jalralor.Sso.Services;

public class ViewModelFactory : IViewModelFactory
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UrlEncoder _urlEncoder;

    public ViewModelFactory(UserManager<ApplicationUser> userManager, IHttpContextAccessor httpContextAccessor, UrlEncoder urlEncoder)
    {
        _userManager = userManager;
        _httpContextAccessor = httpContextAccessor;
        _urlEncoder = urlEncoder;
    }

    public async Task<EnableAuthenticatorViewModel?> CreateEnableAuthenticatorViewModel()
    {
        // With no current request or no matching user, the result is null, which callers must
        // handle.
        var principal = _httpContextAccessor.HttpContext?.User;
        var user = principal == null ? null : await _userManager.GetUserAsync(principal);
        if (user == null)
        {
            return null;
        }

        var key = await _userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(key))
        {
            // Resetting writes a new key for the user, so the key is read again afterwards.
            await _userManager.ResetAuthenticatorKeyAsync(user);
            key = await _userManager.GetAuthenticatorKeyAsync(user);
        }

        var email = await _userManager.GetEmailAsync(user);
        // For a stored key "ABCDEFGHIJ", SharedKey is "abcd efgh ij". AuthenticatorUri carries the
        // key unchanged, with the issuer both as label prefix and as issuer parameter, and asks
        // for six digits.
        return new EnableAuthenticatorViewModel
        {
            // Shown in groups of four, lower-case, as authenticator apps accept it typed in.
            SharedKey = string.Join(' ', key!.Chunk(4).Select(group => new string(group))).ToLowerInvariant(),
            AuthenticatorUri = $"otpauth://totp/{_urlEncoder.Encode("Jalralor")}:{_urlEncoder.Encode(email!)}?secret={key}&issuer={_urlEncoder.Encode("Jalralor")}&digits=6"
        };
    }
}
