/*
 * Runs once per operation while Swagger builds the document, and marks the operations that need
 * authentication. An operation counts as open only when its method or its declaring class carries
 * AllowAnonymous. Every other operation gets 401 and 403 response entries and two security
 * requirements, which OpenAPI treats as alternatives, so a client may send either an OAuth2 token
 * or the API key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalralor.API;

/// <summary>
/// The AuthorizeCheckOperationFilter class is responsible for determining whether an operation requires authorization and adding the appropriate security requirements to the OpenAPI/Swagger specification.
/// </summary>
public class AuthorizeCheckOperationFilter : IOperationFilter
{
    /// <summary>
    /// Applies the authorization check filter to the given operation.
    /// </summary>
    /// <param name="operation">The OpenAPI operation to apply the filter to.</param>
    /// <param name="context">The context containing information about the current operation and schema.</param>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var declaringType = context.MethodInfo.DeclaringType;
        // The true argument reads inherited attributes too, so AllowAnonymous on a base controller
        // also opens the operation.
        var controllerAllowsAnonymous = declaringType is not null && declaringType.GetCustomAttributes(true).OfType<AllowAnonymousAttribute>().Any();
        var requiredAuth = !(context.MethodInfo.GetCustomAttributes(true).OfType<AllowAnonymousAttribute>().Any()
        || controllerAllowsAnonymous);

        if (requiredAuth)
        {
            // Responses.Add throws if the operation already lists a 401 or 403, so these codes
            // must not be declared elsewhere for the same operation.
            operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
            operation.Responses.Add("403", new OpenApiResponse { Description = "Forbidden" });

            operation.Security = new List<OpenApiSecurityRequirement>
            {
                new OpenApiSecurityRequirement
                {
                    { new OpenApiSecurityScheme
                        {
                            // The Id must equal a scheme name registered with
                            // AddSecurityDefinition; here that is OAuth2, with the listed scopes.
                            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "OAuth2" }
                        },
                        new[] { "role", "books.read", "openid", "profile", "email" }
                    },
                },
                new OpenApiSecurityRequirement
                {
                    { new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "ApiKey" }
                        },
                        Array.Empty<string>()
                    },
                }
            };
        }
    }
}
