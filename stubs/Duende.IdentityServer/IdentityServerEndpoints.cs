// Stands in for Duende IdentityServer, which is not served here: the endpoints that OpenIddict passes
// its validated requests to (authorize, token), and CIBA, which OpenIddict lacks.
using System.Security.Claims;
using System.Security.Cryptography;
using Duende.IdentityServer.Models;
using Duende.IdentityServer.Services;
using Duende.IdentityServer.Stores;
using Duende.IdentityServer.Validation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Microsoft.AspNetCore.Builder;

public static class IdentityServerApplicationBuilderExtensions
{
    private const string Scheme = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;

    /// <summary>
    /// Unlike Duende's UseIdentityServer, which extends IApplicationBuilder and adds middleware
    /// serving many protocol endpoints, this stub only turns on authentication and maps the
    /// authorize, token and CIBA routes.
    /// </summary>
    public static WebApplication UseIdentityServer(this WebApplication app)
    {
        app.UseAuthentication();
        app.MapMethods("connect/authorize", [HttpMethods.Get, HttpMethods.Post], Authorize);
        app.MapPost("connect/token", Exchange);
        app.MapPost("connect/ciba", BackchannelAuthenticate);
        return app;
    }

    /// <summary>
    /// Signs the user of the SSO's cookie in for the client; an anonymous user is sent to log in first.
    /// </summary>
    private static async Task<IResult> Authorize(HttpContext http, IOpenIddictScopeManager scopeManager)
    {
        var request = http.GetOpenIddictServerRequest()!;
        var user = (await http.AuthenticateAsync()).Principal;
        if (user?.Identity?.IsAuthenticated != true)
        {
            var query = http.Request.HasFormContentType ? QueryString.Create(http.Request.Form) : http.Request.QueryString;
            return Results.Challenge(new AuthenticationProperties { RedirectUri = http.Request.PathBase + http.Request.Path + query });
        }

        var identity = new ClaimsIdentity(Scheme, Claims.Name, Claims.Role);
        identity.AddClaim(Claims.Subject, user.FindFirstValue(ClaimTypes.NameIdentifier)!);
        identity.AddClaim(Claims.Name, user.Identity.Name!);
        identity.AddClaims(user.FindAll(ClaimTypes.Email).Select(claim => new Claim(Claims.Email, claim.Value)));
        identity.AddClaims(user.FindAll(ClaimTypes.Role).Select(claim => new Claim(Claims.Role, claim.Value)));
        return await SignIn(new ClaimsPrincipal(identity), request.GetScopes(), scopeManager);
    }

    private static async Task<IResult> Exchange(HttpContext http, IOpenIddictScopeManager scopeManager, InMemoryBackchannelLoginRequestStore requests)
    {
        var request = http.GetOpenIddictServerRequest()!;
        if (request.IsClientCredentialsGrantType())
        {
            var identity = new ClaimsIdentity(Scheme);
            identity.AddClaim(Claims.Subject, request.ClientId!);
            return await SignIn(new ClaimsPrincipal(identity), request.GetScopes(), scopeManager);
        }

        if (request.GrantType == IdentityServerServiceCollectionExtensions.CibaGrantType)
        {
            var login = requests.FindByAuthenticationRequestId((string?)request["auth_req_id"]);
            if (login == null || login.ClientId != request.ClientId) return Refuse(Errors.InvalidGrant, "Unknown or expired auth_req_id.");
            if (login.IsApproved == null) return Refuse(Errors.AuthorizationPending, "The user has not answered yet.");
            requests.Remove(login);
            if (login.IsApproved == false) return Refuse(Errors.AccessDenied, "The user denied the request.");
            return await SignIn(new ClaimsPrincipal(new ClaimsIdentity(login.Subject.Claims, Scheme)), login.RequestedScopes, scopeManager);
        }

        // authorization_code and refresh_token: OpenIddict has validated the grant and gives back its principal.
        var principal = (await http.AuthenticateAsync(Scheme)).Principal!;
        return await SignIn(principal, principal.GetScopes(), scopeManager);
    }

    private static async Task<IResult> SignIn(ClaimsPrincipal principal, IEnumerable<string> scopes, IOpenIddictScopeManager scopeManager)
    {
        principal.SetScopes(scopes);
        principal.SetResources(await scopeManager.ListResourcesAsync(principal.GetScopes()).ToListAsync());
        principal.SetDestinations(_ => [Destinations.AccessToken, Destinations.IdentityToken]);
        return Results.SignIn(principal, authenticationScheme: Scheme);
    }

    private static IResult Refuse(string error, string description) => Results.Forbid(new AuthenticationProperties(new Dictionary<string, string?>
    {
        [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description,
    }), [Scheme]);

    /// <summary>
    /// POST connect/ciba: authenticates the client, resolves the user of login_hint, keeps the request
    /// and notifies the user.
    /// </summary>
    private static async Task<IResult> BackchannelAuthenticate(HttpContext http, IOpenIddictApplicationManager applicationManager,
        IBackchannelAuthenticationUserValidator validator, IBackchannelAuthenticationUserNotificationService notifier,
        InMemoryBackchannelLoginRequestStore requests)
    {
        var form = await http.Request.ReadFormAsync();
        // Client credentials are read only from the form body, whereas Duende also accepts other
        // client authentication such as an HTTP Basic header.
        var clientId = form["client_id"].ToString();
        var application = await applicationManager.FindByClientIdAsync(clientId);
        if (application == null || !await applicationManager.ValidateClientSecretAsync(application, form["client_secret"].ToString()) ||
            !await applicationManager.HasPermissionAsync(application, Permissions.Prefixes.GrantType + IdentityServerServiceCollectionExtensions.CibaGrantType))
        {
            return Results.Json(new { error = Errors.InvalidClient }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var result = await validator.ValidateRequestAsync(new BackchannelAuthenticationUserValidatorContext { LoginHint = form["login_hint"].ToString() });
        if (result.Error != null || result.Subject == null)
        {
            return Results.BadRequest(new { error = "unknown_user_id", error_description = result.Error });
        }

        var login = new BackchannelUserLoginRequest
        {
            InternalId = RandomNumberGenerator.GetHexString(32, lowercase: true),
            AuthenticationRequestId = RandomNumberGenerator.GetHexString(32, lowercase: true),
            ClientId = clientId,
            BindingMessage = form["binding_message"],
            RequestedScopes = form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries),
            Subject = result.Subject,
            ExpiresAt = DateTime.UtcNow.AddMinutes(5),
        };
        requests.Add(login);
        await notifier.SendLoginRequestAsync(login);
        // expires_in and interval are fixed at 300 and 5 seconds here, whereas Duende takes them
        // from the client's CibaLifetime and PollingInterval settings or its defaults.
        return Results.Ok(new { auth_req_id = login.AuthenticationRequestId, expires_in = 300, interval = 5 });
    }
}
