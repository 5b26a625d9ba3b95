/*
 * Pipeline middleware that enforces per-endpoint API keys from endpoint metadata. It lets a
 * request through when its endpoint carries AllowKeyLessAttribute, has no ApiKeyAttribute, or has
 * one whose key equals the key sent. Otherwise it ends the request with 401 when no key was sent,
 * or with 403 when a wrong key was sent.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalralor.API.Attributes;
using Microsoft.AspNetCore.Http;

namespace Jalralor.API.Middlewares
{
    /// <summary>
    /// Controls access to methods based on "ApiKey" attributes flag rules
    /// </summary>
    public class ApiKeyMiddleware
    {
        private readonly RequestDelegate _next;

        /// <summary>
        /// Class instanciator
        /// </summary>
        /// <param name="next"></param>
        public ApiKeyMiddleware(RequestDelegate next)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        /// <summary>
        /// Invoke at each controller call - provide authorization via an X-API-key header
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // The header wins. The query parameter is read only when no x-api-key header exists,
            // so a right key in the query does not rescue a wrong key in the header.
            string providedApikey = GetApiKeyFromHeader(context) ?? GetApiKeyFromUri(context);

            var endpoint = context.GetEndpoint();
            // When no endpoint was matched, both lookups fall back to empty arrays, so such
            // requests pass unchecked to the next middleware.
            var allowKeyLessAttribute = endpoint?.Metadata.GetOrderedMetadata<AllowKeyLessAttribute>()
                ?? Array.Empty<AllowKeyLessAttribute>();

            if (allowKeyLessAttribute.Any())
            {
                await _next(context);
                return;
            }

            var apiKeyAttributes = endpoint?.Metadata.GetOrderedMetadata<ApiKeyAttribute>()
                ?? Array.Empty<ApiKeyAttribute>();

            if (!apiKeyAttributes.Any()
                || apiKeyAttributes.Any(attribute => attribute.ApiKey == providedApikey))
            {
                await _next(context);
                return;
            }

            if (string.IsNullOrEmpty(providedApikey))
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "text/plain";
                await context.Response.Body.WriteAsync(Encoding.UTF8.GetBytes("Api key must be provided"));
                return;
            }
            
            // The 403 has no body, and because _next is not called, the pipeline ends here.
            context.Response.StatusCode = 403;
        }

        private static string GetApiKeyFromUri(HttpContext context)
        {
            if (context.Request.Query.TryGetValue("api_key", out var keyValue))
                return keyValue.ToString() ?? string.Empty;

            return string.Empty;
        }

        private static string GetApiKeyFromHeader(HttpContext context)
        {
            var apiKeyHeader = context.Request.Headers.FirstOrDefault(header => string.Equals(header.Key, "x-api-key", StringComparison.OrdinalIgnoreCase)).Value;

            return apiKeyHeader;
        }
    }
}
