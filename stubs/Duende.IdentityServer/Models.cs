// Stands in for Duende IdentityServer, which is not served here: the models that the SSO uses.
using System.Security.Claims;

namespace Duende.IdentityServer.Models;

/// <summary>
/// A client of the SSO's settings, seeded into OpenIddict's applications at start.
/// </summary>
public class Client
{
    public string ClientId { get; set; } = string.Empty;
    /// <summary>None for a public client.</summary>
    public string? ClientSecret { get; set; }
    public List<string> AllowedGrantTypes { get; set; } = new();
    public List<string> AllowedScopes { get; set; } = new();
    public List<string> RedirectUris { get; set; } = new();
    /// <summary>"Jwt" or "Reference".</summary>
    public string AccessTokenType { get; set; } = "Jwt";
}

/// <summary>
/// A scope of the SSO's settings, with the resources (audiences) that its tokens are for.
/// </summary>
public class ApiScope
{
    public string Name { get; set; } = string.Empty;
    public List<string> Resources { get; set; } = new();
}

/// <summary>
/// The error of an authorize request that could not go back to its client.
/// </summary>
public class ErrorMessage
{
    public string? Error { get; set; }
    public string? ErrorDescription { get; set; }
}

/// <summary>
/// A pending CIBA request, known to the user by its InternalId and to the client by its auth_req_id.
/// </summary>
public class BackchannelUserLoginRequest
{
    public string InternalId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string? BindingMessage { get; set; }
    public IEnumerable<string> RequestedScopes { get; set; } = Array.Empty<string>();
    public ClaimsPrincipal Subject { get; set; } = new();
    internal string AuthenticationRequestId { get; set; } = string.Empty;
    internal DateTime ExpiresAt { get; set; }
    /// <summary>Null while pending.</summary>
    internal bool? IsApproved { get; set; }
}
