/*
 * Adds the API key middleware to the request pipeline. Where it is called decides which middleware
 * run before the key check, and it blocks only requests to endpoints that carry ApiKeyAttribute
 * metadata.
 */
using System;
using Jalralor.API.Middlewares;
using Microsoft.AspNetCore.Builder;

namespace Jalralor.API.Extensions
{
    /// <summary>
    /// Adds middleware to use "ApiKey" filters
    /// </summary>
    public static class ApiKeyAppBuilderExtensions
    {
        /// <summary>Extension method to Web API app builder</summary>
        /// <param name="app"><see cref="IApplicationBuilder"/></param>
        /// <returns>The <paramref name="app"/>.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static IApplicationBuilder UseApiKey(this IApplicationBuilder app)
        {
            if (app is null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            return app.UseMiddleware<ApiKeyMiddleware>();
        }
    }
}
