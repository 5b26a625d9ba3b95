/*
 * Carries one API key as endpoint metadata; the API key middleware compares the key a request
 * sends with every attached instance and lets the request pass on any match.
 */
using System;

namespace Jalralor.API.Attributes;

/// <summary>
/// Contains an ApiKey container
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
public sealed class ApiKeyAttribute : Attribute
{
    /// <summary>
    /// ApiKey container
    /// </summary>
    public string ApiKey { get; }

    /// <summary>
    /// Class instanciator
    /// </summary>
    /// <param name="apiKey"></param>
    public ApiKeyAttribute(string apiKey)
    {
        ApiKey = apiKey;
    }
}
