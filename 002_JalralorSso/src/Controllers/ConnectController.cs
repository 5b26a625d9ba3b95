/*
 * Exposes two endpoints under "connect". The "token" endpoint signs a one-hour JWT for the
 * caller's current identity. The "jwks" endpoint returns the verification keys from the same
 * ISigningCredentialsService, so tokens issued here can be checked against the keys published
 * there.
 */
using System.Security.Claims;
using Jalralor.Sso.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;

namespace Jalralor.Sso.Controllers
{
    [ApiController]
    [Route("connect")]
    [Produces("application/json")]
    public class ConnectController : ControllerBase
    {
        private readonly ISigningCredentialsService _signingCredentialsService;

        public ConnectController(ISigningCredentialsService signingCredentialsService)
        {
            _signingCredentialsService = signingCredentialsService;
        }

        [Authorize]
        [HttpGet("token")]
        public IActionResult GetToken()
        {
            // This is an extra check on top of [Authorize]. An identity whose IsAuthenticated is
            // false, and any request with no identity at all, gets 401.
            if (User.Identity?.IsAuthenticated == false)
                return Unauthorized();
            var identity = User.Identities.FirstOrDefault();
            if (identity == null)
            {
                return Unauthorized();
            }

            // The user id is read from the long-form name-identifier claim and copied into a short
            // "sub" claim. If that claim is missing, "sub" is null.
            var subClaim = identity?.Claims
                .Where(claim =>
                    claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                .Select(s => s.Value).FirstOrDefault();
            // The token is valid from now for one hour. Its issuer is built from the request's
            // Host, so the same server reached under another host name issues tokens with a
            // different issuer.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = identity,
                Claims = new Dictionary<string, object>
                {
                    {"sub", subClaim}
                },
                Expires = DateTime.UtcNow.AddHours(1),
                Issuer = $"https://{HttpContext.Request.Host}",
                IssuedAt = DateTime.UtcNow,
                NotBefore = DateTime.UtcNow,
                TokenType = "JWT",
                SigningCredentials = _signingCredentialsService.GetSignInCredentials()
            };

            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var encodedToken = handler.CreateEncodedJwt(tokenDescriptor);

            return Ok(encodedToken);
        }
        

        [AllowAnonymous]
        [HttpGet("jwks")]
        public IActionResult GetKeys()
        {
            // Open to anonymous callers, so any client can fetch the keys needed to verify the
            // signed tokens.
            return Ok(_signingCredentialsService.GetKeys());
        }
    }
}
