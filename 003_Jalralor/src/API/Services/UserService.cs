/*
 * Answers role questions about the current request's user through IHttpContextAccessor. It returns
 * false outside a request, for an anonymous user, or when the user lacks the role.
 */
using Microsoft.AspNetCore.Http;

namespace Jalralor.API.Services;

/// <summary>
/// Represents the current authenticated user
/// </summary>
public class UserService : IUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UserService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <inheritdoc />
    public bool UserIsInRole(string roleName)
    {
        var user = _httpContextAccessor.HttpContext?.User;
        return user?.Identity?.IsAuthenticated == true && user.IsInRole(roleName);
    }
}
