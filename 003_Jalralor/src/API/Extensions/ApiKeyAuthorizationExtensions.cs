/*
 * Attaches one fixed API key to every endpoint made by an endpoint convention builder, so that the
 * API key middleware later demands that key.
 */
using System;
using Jalralor.API.Attributes;
using Microsoft.AspNetCore.Builder;

namespace Jalralor.API.Extensions;

/// <summary>
/// Add an ApiKey to the filter metadata
/// </summary>
public static class ApiKeyAuthorizationExtensions
{
    /// <summary>
    /// Load the ApiKey metadata attribute if the required "apiKey" is not <c>null</c>
    /// </summary>
    /// <typeparam name="TBuilder"></typeparam>
    /// <param name="builder"></param>
    /// <param name="apiKey"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static TBuilder RequireApiKey<TBuilder>(this TBuilder builder, string apiKey)
        where TBuilder : IEndpointConventionBuilder
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // An empty key is refused because a request that sends no key yields an empty string in
        // the middleware, and that string would then match the key.
        if (string.IsNullOrEmpty(apiKey)) throw new ArgumentNullException(nameof(apiKey));

        builder.Add(endpointBuilder =>
        {
            endpointBuilder.Metadata.Add(new ApiKeyAttribute(apiKey));
        });

        return builder;
    }
}
