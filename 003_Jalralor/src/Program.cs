/*
 * Configures and starts the web host. It sets up Swagger with OAuth2 and API key schemes, bearer
 * authentication that checks JWTs locally and sends opaque tokens to an introspection endpoint,
 * and scope policies. In the pipeline, every controller endpoint needs both an authorized user and
 * the configured API key. Requests pass through CORS, HTTPS redirection, authorization and then
 * the API key middleware before they reach the controllers.
 */
using Jalralor.API;
using Jalralor.API.Attributes;
using Jalralor.API.Controllers;
using Jalralor.API.Extensions;
using Jalralor.API.Models;
using Jalralor.Sso.Filters;
using IdentityModel.AspNetCore.OAuth2Introspection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.OpenApi.Models;
using Microsoft.Extensions.DependencyInjection;
using Jalralor.API.Services;

const string issuerUri = "https://localhost:5000";

var builder = WebApplication.CreateBuilder(args);

//
// Service configuration
//
builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(options =>
{
    options.AddSecurityDefinition("OAuth2", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.OAuth2,
        Description = "JWT Authorization header using the Bearer scheme. Example: \"Bearer eyJhbGciOiJSUzI1NiIsImtpZCI6IjdERk...\"",
        Name = "OAuth 2",
        In = ParameterLocation.Header,
        Scheme = "Bearer",
        OpenIdConnectUrl = new Uri(issuerUri),
        Flows = new OpenApiOAuthFlows
        {
            AuthorizationCode = new OpenApiOAuthFlow
            {
                AuthorizationUrl = new Uri($"{issuerUri}/connect/authorize"),
                TokenUrl = new Uri($"{issuerUri}/connect/token"),
                Scopes = new Dictionary<string, string>
                {
                    { "openid", "Identifiant de l'utilisateur" },
                    { "profile", "Informations de profil de l'utilisateur" },
                    { "email", "E-mail de l'utilisateur" },
                    { "books.read", "Droit de lecture sur les livres" },
                    { "roles", "Role de l'utilisateur" },
                },
            }
        },
    });
    options.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.ApiKey,
        Description = "API Key header",
        Name = "x-api-key",
        In = ParameterLocation.Header,
        Scheme = "ApiKeyScheme"
    });
    // Adds 401 and 403 responses and security requirements to every operation that is not marked
    // AllowAnonymous.
    options.OperationFilter<AuthorizeCheckOperationFilter>();
});

builder.Services
    .AddAuthentication("Bearer")
    .AddOAuth2Introspection("Introspection", options =>
    {
        options.Authority = issuerUri;
        options.ClientId = "<client-id>";
        options.ClientSecret = "<client-secret>";
        // Tokens that contain a dot are left to the JWT handler instead of being introspected.
        options.SkipTokensWithDots = true;
    })
    .AddJwtBearer("Bearer", options =>
    {
        options.Authority = issuerUri;
        options.TokenValidationParameters.ValidateAudience = true;
        options.TokenValidationParameters.ValidAudiences = new[] { "urn:books", "urn:authors" };
        options.TokenValidationParameters.ValidTypes = new[] { "at+jwt" };
        // A zero skew rejects a token at the exact instant it expires, with no grace period.
        options.TokenValidationParameters.ClockSkew = TimeSpan.Zero;

        // Chooses a scheme for each request from its Authorization header. "Bearer abc123" has two
        // parts, the right prefix and no dot, so it goes to Introspection. "Bearer a.b.c", or a
        // header with extra parts, returns null and stays with the JWT handler.
        options.ForwardDefaultSelector = httpContext =>
        {
            var authorization = httpContext.Request.GetTypedHeaders().Headers.Authorization;
            var parts = authorization.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return null;
            if (!parts[0].Equals("Bearer", StringComparison.InvariantCultureIgnoreCase)) return null;

            // a reference token should not have a dot ('.') in it - usually there
            // is a high prob. of a reference token being a valid GUID
            if (parts[1].Contains('.')) return null;

            return "Introspection";
        };
    });

builder.Services.AddAuthorization(options =>
{
    // Each policy passes only when the user has a scope claim equal to the given value.
    options.AddPolicy("BookRead", policy => { policy.RequireClaim("scope", "books.read"); });
    options.AddPolicy("BookWrite", policy => { policy.RequireClaim("scope", "books.write"); });
});

builder.Services.AddHttpContextAccessor();
builder.Services.AddTransient<IUserService, UserService>();

//
// App configuration
//
var app = builder.Build();

app.UseCors(policy =>
    policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI(options =>
    {
        options.OAuthClientId("<swagger-client-id>");
        options.OAuthAppName("API Swagger test client");
        options.OAuthScopeSeparator(" ");
        options.OAuthScopes(new[]
        {
            "roles",
            "books.read",
            "openid", "profile", "email",
        });
        options.OAuthUsePkce();
    });
}

app.UseHttpsRedirection();

// Authorization runs before the API key middleware, so a request without a valid user is refused
// before its key is checked.
app.UseAuthorization();
app.UseApiKey();

// Every controller endpoint gets the configured ApiKey value as metadata. RequireApiKey throws at
// startup if that setting is missing or empty.
app.MapControllers()
    .RequireAuthorization() // When using the Auhorize check filter
    .RequireApiKey(builder.Configuration["ApiKey"]!);

app.Run();
