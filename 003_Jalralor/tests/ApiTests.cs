using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using Jalralor.API.Attributes;
using Jalralor.API.Filters;
using Jalralor.API.Middlewares;
using Jalralor.API.Services;
using Jalralor.Sso.Filters;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Jalralor.API.Tests;

public class ApiTests : IClassFixture<WebApplicationFactory<Program>>
{
    private const string Issuer = "https://sso.test";
    private const string ApiKey = "books-api-key";
    private static readonly SymmetricSecurityKey SigningKey = new(new byte[32]) { KeyId = "test" };
    private readonly WebApplicationFactory<Program> _factory;

    public ApiTests(WebApplicationFactory<Program> factory)
    {
        // No SSO runs here: the "Bearer" scheme gets this test's issuer and key instead of discovery.
        _factory = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.Configure<JwtBearerOptions>("Bearer", options =>
            {
                options.Configuration = new OpenIdConnectConfiguration { Issuer = Issuer };
                options.Configuration.SigningKeys.Add(SigningKey);
            })));
    }

    private static string CreateToken(string audience = "urn:books") => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer,
        Audience = audience,
        TokenType = "at+jwt",
        Subject = new ClaimsIdentity([new Claim("sub", "1"), new Claim("scope", "books.read")]),
        SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256),
    });

    private async Task<HttpResponseMessage> GetBooks(string url, string? token, string? headerKey = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (headerKey != null) request.Headers.Add("x-api-key", headerKey);
        return await _factory.CreateClient().SendAsync(request);
    }

    [Fact]
    public async Task BooksNeedABearerTokenAndTheApiKey()
    {
        var token = CreateToken();

        Assert.Equal(HttpStatusCode.Unauthorized, (await GetBooks("api/books", null, ApiKey)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetBooks("api/books", CreateToken("urn:other"), ApiKey)).StatusCode);
        var keyless = await GetBooks("api/books", token);
        Assert.Equal(HttpStatusCode.Unauthorized, keyless.StatusCode);
        Assert.Equal("Api key must be provided", await keyless.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await GetBooks("api/books", token, "wrong")).StatusCode);

        foreach (var response in new[] { await GetBooks("api/books", token, ApiKey), await GetBooks($"api/books?api_key={ApiKey}", token) })
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(3, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetArrayLength());
        }
    }

    [Fact]
    public async Task AllowKeyLessEndpointSkipsTheKeyCheck()
    {
        var context = new DefaultHttpContext();
        context.SetEndpoint(new Endpoint(null, new EndpointMetadataCollection(new ApiKeyAttribute(ApiKey), new AllowKeyLessAttribute()), "keyless"));
        var reached = false;

        await new ApiKeyMiddleware(_ => { reached = true; return Task.CompletedTask; }).Invoke(context);

        Assert.True(reached);
    }

    private static AuthorizationFilterContext FilterContext(HttpContext httpContext) =>
        new(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>());

    [Fact]
    public void ApiKeyFilterChecksHeaderOrQuery()
    {
        var filter = new ApiKeyAuthorizationFilter(ApiKey);
        IActionResult? Run(Action<HttpRequest> prepare)
        {
            var httpContext = new DefaultHttpContext();
            prepare(httpContext.Request);
            var context = FilterContext(httpContext);
            filter.OnAuthorization(context);
            return context.Result;
        }

        var missing = Assert.IsType<UnauthorizedObjectResult>(Run(_ => { }));
        Assert.Equal("Api key must be provided", missing.Value);
        Assert.IsType<ForbidResult>(Run(request => request.Headers["x-api-key"] = "wrong"));
        Assert.Null(Run(request => request.Headers["x-api-key"] = ApiKey));
        Assert.Null(Run(request => request.QueryString = new QueryString($"?api_key={ApiKey}")));
    }

    [Fact]
    public void ReferenceTokensAreForwardedToIntrospection()
    {
        var options = _factory.Services.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get("Bearer");
        string? Select(string authorization)
        {
            var context = new DefaultHttpContext();
            context.Request.Headers.Authorization = authorization;
            return options.ForwardDefaultSelector!(context);
        }

        Assert.Equal("Introspection", Select("Bearer 2F7A6C1E9B"));
        Assert.Null(Select("Bearer a.b.c"));
    }

    [Fact]
    public async Task SwaggerDocumentsBothSchemesOnBooks()
    {
        var json = JsonDocument.Parse(await _factory.CreateClient().GetStringAsync("swagger/v1/swagger.json")).RootElement;

        var schemes = json.GetProperty("components").GetProperty("securitySchemes");
        Assert.Equal("oauth2", schemes.GetProperty("OAuth2").GetProperty("type").GetString());
        Assert.Equal("apiKey", schemes.GetProperty("ApiKey").GetProperty("type").GetString());
        var get = json.GetProperty("paths").GetProperty("/api/books").GetProperty("get");
        Assert.True(get.GetProperty("responses").TryGetProperty("401", out _));
        Assert.True(get.GetProperty("responses").TryGetProperty("403", out _));
        var requirements = get.GetProperty("security").EnumerateArray().SelectMany(r => r.EnumerateObject().Select(p => p.Name));
        Assert.Equal(new[] { "OAuth2", "ApiKey" }, requirements);
    }

    [Fact]
    public void RoleFilterForbidsUsersOutsideTheRole()
    {
        IActionResult? Run(params Claim[] claims)
        {
            var httpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer")) };
            var context = FilterContext(httpContext);
            new RoleBasedAuthorizationFilter(new UserService(new HttpContextAccessor { HttpContext = httpContext }), "admin").OnAuthorization(context);
            return context.Result;
        }

        Assert.IsType<ForbidResult>(Run(new Claim(ClaimTypes.Role, "reader")));
        Assert.Null(Run(new Claim(ClaimTypes.Role, "admin")));
    }
}
