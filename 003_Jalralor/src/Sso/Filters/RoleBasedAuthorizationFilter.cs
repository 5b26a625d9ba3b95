/*
 * Lets controllers or actions demand a role. The attribute names a role, and MVC builds the filter
 * through DI with IUserService and that role name. The filter then returns 403 when the current
 * user lacks the role.
 */
using System;
using Jalralor.API;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Jalralor.API.Services;

namespace Jalralor.Sso.Filters
{

    /// <summary>
    /// Role based authorization filter
    /// </summary>
    public class RoleBasedAuthorizationFilter : IAuthorizationFilter
    {
        private readonly IUserService _userService;
        private readonly string _role;

        /// <summary>
        /// Class instanciator
        /// </summary>
        /// <param name="userService">Injected user service</param>
        /// <param name="roleName">The required role name</param>
        public RoleBasedAuthorizationFilter(IUserService userService, string roleName)
        {
            _userService = userService;
            _role = roleName;
        }

        /// <summary>
        /// Executed at every request to be authentication against the role requirement
        /// </summary>
        /// <inheritdoc />
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // Check if the user is in the required role
            if (!_userService.UserIsInRole(_role))
                context.Result = new ForbidResult();
        }
    }

    /// <summary>
    /// With AllowMultiple, each attribute adds its own filter, so stacking two roles requires the
    /// user to hold both.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public sealed class RoleBasedAuthorizationAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// TypeFilterAttribute passes Arguments to the constructor's non-DI parameters, here
        /// roleName, while IUserService comes from the container.
        /// </summary>
        public RoleBasedAuthorizationAttribute(string roleName)
            : base(typeof(RoleBasedAuthorizationFilter))
            => Arguments = new[] { roleName };
    }
}
