/*
 * Resolves the login hint of a backchannel authentication request to a stored user. On a match it
 * returns a principal carrying only a "sub" claim with the user's id; otherwise it returns an
 * error result.
 */
using System.Security.Claims;
using Duende.IdentityServer.Models;
using Duende.IdentityServer.Services;
using Duende.IdentityServer.Validation;
using Jalralor.Sso.Data;
using Jalralor.Sso.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
namespace Jalralor.Sso.Ciba;

public class BackchannelAuthenticationUserValidator : IBackchannelAuthenticationUserValidator
{
    private readonly ApplicationDbContext _dbContext;

    public BackchannelAuthenticationUserValidator(ApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<BackchannelAuthenticationUserValidationResult> ValidateRequestAsync(
        BackchannelAuthenticationUserValidatorContext userValidatorContext)
    {
        // The hint is upper-cased and matched against NormalizedUserName, so "alice" finds the
        // user stored as "ALICE". A null LoginHint throws here instead of producing an error
        // result.
        var user = await _dbContext.Users.FirstOrDefaultAsync(user =>
            user.NormalizedUserName == userValidatorContext.LoginHint.ToUpper());

        // An unknown hint is returned as a result with Error set and no Subject, not thrown as an
        // exception.
        if (user == null)
        {
            return new BackchannelAuthenticationUserValidationResult
            {
                Error = "User not found"
            };
        }

        // The subject's only claim is "sub" holding the user id as a string.
        var claims = new List<Claim>()
        {
            new("sub", user.Id.ToString())
        };
        var identity = new ClaimsIdentity(claims);
        var principal = new ClaimsPrincipal(identity);

        return new BackchannelAuthenticationUserValidationResult
        {
            Subject = principal
        };
    }
}
