namespace Jalralor.API.Services;


/// <summary>
/// Represents the current authenticated user
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Check if the user is in the specified role
    /// </summary>
    /// <param name="roleName">The role name</param>
    /// <returns><c>true</c> if the user is present in the role; otherwise, <c>false</c>.</returns>
    bool UserIsInRole(string roleName);
}
