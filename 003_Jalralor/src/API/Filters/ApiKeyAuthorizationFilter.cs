/*
 * MVC authorization filter that checks a caller's API key against one key given at construction.
 * The key comes from the x-api-key header, or from the api_key query parameter when the header is
 * absent. No key gives 401 with a message, a different key gives 403, and a match leaves Result
 * unset so the action runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Jalralor.API.Filters;

/// <summary>
/// Filter used to control access to controller methods with an ApiKey attribute.
/// </summary>
public class ApiKeyAuthorizationFilter : IAuthorizationFilter
{
    private readonly string _apiKey;

    /// <summary>
    /// Class instanciator
    /// </summary>
    /// <param name="apiKey"></param>
    public ApiKeyAuthorizationFilter(string apiKey)
    {
        _apiKey = apiKey;
    }

    /// <summary>
    /// Invoke at each controller call - provide authorization via an X-API-key header
    /// </summary>
    /// <param name="context"></param>
    /// <inheritdoc />
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        string providedApikey = GetApiKeyFromHeader(context) ?? GetApiKeyFromUri(context);

        if (string.IsNullOrEmpty(providedApikey))
        {
            context.Result = new UnauthorizedObjectResult("Api key must be provided");
            return;
        }

        if (providedApikey != this._apiKey)
        {
            context.Result = new ForbidResult();
        }
    }

    private static string GetApiKeyFromUri(AuthorizationFilterContext context)
    {
        if (context.HttpContext.Request.Query.TryGetValue("api_key", out var keyValue))
            return keyValue.ToString() ?? string.Empty;

        return string.Empty;
    }

    private static string GetApiKeyFromHeader(AuthorizationFilterContext context)
    {
        var typedHeaders = context.HttpContext.Request.GetTypedHeaders();
        // Converting the header values to string gives null when the header is missing, which lets
        // the caller fall back to the query. Repeated headers a and b join into "a,b", so they
        // never match.
        string? keyValue = typedHeaders.Headers["x-api-key"];

        return keyValue;
    }
}
