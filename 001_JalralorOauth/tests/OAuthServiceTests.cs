/*
 * Tests IOAuthService end to end through dependency injection. A scripted message handler answers
 * in place of the token endpoint behind the service's named HttpClient. Each test builds a fresh
 * provider, seeds state through SetInitialState when it needs to, and calls GetAccessToken. It
 * then checks both the returned (type, token) pair and the forms the handler recorded. The tests
 * cover caching a valid token, renewing an expired one by refresh token, falling back to client
 * credentials after a refused refresh, failures that yield empty strings, and option validation.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace Jalralor.Oauth.Tests;

public class OAuthServiceTests
{
    /// <summary>
    /// Answers every request with the given status and body, and keeps each posted form.
    /// </summary>
    private sealed class FakeTokenEndpoint(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Every request's URI and decoded form, in arrival order, so a test can count calls and
        /// read which grant each one used.
        /// </summary>
        public List<(Uri Uri, Dictionary<string, string> Form)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Parses the urlencoded body by hand: pairs are split on '&' and '=', and '+' is
            // turned back into a space before unescaping, so "scope=books.read+openid" reads as
            // "books.read openid". A pair without '=' or a repeated field name throws here and
            // fails the test.
            var form = (await request.Content!.ReadAsStringAsync(cancellationToken)).Split('&')
                .Select(pair => pair.Split('='))
                .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
            Requests.Add((request.RequestUri!, form));
            // Every call gets the same status and body, whatever grant it carries.
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// Builds a service with a complete set of valid options; change runs after them, so a test can
    /// override or blank any one of them.
    /// </summary>
    private static IOAuthService CreateService(FakeTokenEndpoint endpoint, Action<OAuthServiceOptions>? change = null)
    {
        var services = new ServiceCollection();
        services.AddOauthService(options =>
        {
            options.Authority = new Uri("https://sso.test/");
            options.ClientId = "books.client";
            options.ClientSecret = "books-secret";
            options.Scopes.Add("books.read");
            options.Scopes.Add("openid");
            change?.Invoke(options);
        });
        // The handler only receives requests sent by a client created under the name
        // DefaultOAuthService, so the service must ask the factory for that name.
        services.AddHttpClient(nameof(DefaultOAuthService)).ConfigurePrimaryHttpMessageHandler(() => endpoint);
        // A new provider per call, so no token or refresh state carries over between tests.
        return services.BuildServiceProvider().GetRequiredService<IOAuthService>();
    }

    [Fact]
    public async Task ClientCredentialsTokenIsFetchedOnceAndKeptWhileValid()
    {
        // With expires_in at 3600 the first token is still valid at the second call, so exactly
        // one request is expected.
        var endpoint = new FakeTokenEndpoint(HttpStatusCode.OK,
            """{"access_token":"abc","token_type":"Bearer","expires_in":3600}""");
        var service = CreateService(endpoint);

        Assert.Equal(("Bearer", "abc"), await service.GetAccessToken());
        Assert.Equal(("Bearer", "abc"), await service.GetAccessToken());

        var (uri, form) = Assert.Single(endpoint.Requests);
        // The token endpoint is the authority with connect/token appended.
        Assert.Equal("https://sso.test/connect/token", uri.ToString());
        Assert.Equal("client_credentials", form["grant_type"]);
        Assert.Equal("books.client", form["client_id"]);
        Assert.Equal("books-secret", form["client_secret"]);
        // Scopes are sent space-separated, in the order they were added.
        Assert.Equal("books.read openid", form["scope"]);
    }

    [Fact]
    public async Task ExpiredInitialStateIsRenewedWithTheRefreshToken()
    {
        var endpoint = new FakeTokenEndpoint(HttpStatusCode.OK,
            """{"access_token":"new","token_type":"Bearer","refresh_token":"r2","expires_in":60}""");
        var service = CreateService(endpoint);
        // The seeded expiry is a round-trip ("O") UTC string one minute in the past, so the first
        // call must renew.
        service.SetInitialState("Bearer", "old", "r1", DateTime.UtcNow.AddMinutes(-1).ToString("O"));

        Assert.Equal(("Bearer", "new"), await service.GetAccessToken());

        var form = Assert.Single(endpoint.Requests).Form;
        Assert.Equal("refresh_token", form["grant_type"]);
        Assert.Equal("r1", form["refresh_token"]);
        // A refresh request carries the seeded refresh token and no scope field.
        Assert.False(form.ContainsKey("scope"));
    }

    [Fact]
    public async Task SeededTokenIsUsedUntilItExpires()
    {
        // The "{}" body holds no token, so getting "seeded" back shows the seeded state was used;
        // an expiry five minutes ahead still counts as valid.
        var endpoint = new FakeTokenEndpoint(HttpStatusCode.OK, "{}");
        var service = CreateService(endpoint);
        service.SetInitialState("Bearer", "seeded", "r1", DateTime.UtcNow.AddMinutes(5).ToString("O"));

        Assert.Equal(("Bearer", "seeded"), await service.GetAccessToken());
        Assert.Empty(endpoint.Requests);
    }

    [Fact]
    public async Task FailedFetchGivesEmptyStrings()
    {
        var service = CreateService(new FakeTokenEndpoint(HttpStatusCode.BadRequest, """{"error":"invalid_client"}"""));

        // A 400 answer gives a pair of empty strings rather than an exception.
        Assert.Equal((string.Empty, string.Empty), await service.GetAccessToken());
    }

    [Fact]
    public async Task AnswerWithoutExpiryGivesEmptyStringsInsteadOfLooping()
    {
        var endpoint = new FakeTokenEndpoint(HttpStatusCode.OK, """{"access_token":"abc","token_type":"Bearer"}""");

        // Without expires_in the call must still end: Task.Run with a ten-second WaitAsync turns a
        // hang into a timeout failure, and a single recorded request shows no retry loop.
        Assert.Equal((string.Empty, string.Empty), await Task.Run(CreateService(endpoint).GetAccessToken).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Single(endpoint.Requests);
    }

    [Fact]
    public async Task RefusedRefreshTokenFallsBackToClientCredentials()
    {
        // Every answer is a 400 invalid_grant, so both the refresh and the later fetch fail.
        var endpoint = new FakeTokenEndpoint(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""");
        var service = CreateService(endpoint);
        service.SetInitialState("Bearer", "old", "r1", DateTime.UtcNow.AddMinutes(-1).ToString("O"));

        await service.GetAccessToken();
        await service.GetAccessToken();

        // The first call tries the seeded refresh token; after it is refused, the second call asks
        // by client credentials instead of trying the refresh token again.
        Assert.Equal(new[] { "refresh_token", "client_credentials" }, endpoint.Requests.Select(request => request.Form["grant_type"]));
    }

    [Fact]
    public void ValidateRefusesEachMissingOption()
    {
        // Each action breaks one required option: no authority, an empty client id, an empty
        // secret, or no scopes.
        var missing = new Action<OAuthServiceOptions>[]
        {
            options => options.Authority = null!,
            options => options.ClientId = string.Empty,
            options => options.ClientSecret = string.Empty,
            options => options.Scopes.Clear(),
        };

        foreach (var change in missing)
        {
            // The failure comes while the service is resolved, before any request, and
            // Assert.Throws accepts only exactly NullReferenceException.
            Assert.Throws<NullReferenceException>(() => CreateService(new FakeTokenEndpoint(HttpStatusCode.OK, "{}"), change));
        }
    }
}
