/*
 * Drives the backchannel (CIBA) flow over HTTP against the test host. A client starts a request by
 * login hint, and the user opens the link the host posts out, then approves or denies it. The
 * client then polls the token endpoint. SsoFactory supplies registered, signed-in clients and the
 * posted bodies from which the link is read.
 */
using System.Text.Json;
using static Jalralor.Sso.Tests.SsoFactory;

namespace Jalralor.Sso.Tests;

public class CibaTests : IClassFixture<SsoFactory>
{
    private readonly SsoFactory _factory;

    public CibaTests(SsoFactory factory) => _factory = factory;

    /// <summary>
    /// Every call adds the client's id and secret to the form and parses the JSON answer whatever
    /// the status code, so error answers can be read too.
    /// </summary>
    private async Task<JsonElement> PostAsync(string url, params (string Name, string Value)[] fields)
    {
        var form = fields.Append(("client_id", "ciba.client")).Append(("client_secret", "ciba-secret"))
            .Select(field => new KeyValuePair<string, string>(field.Item1, field.Item2));
        var response = await _factory.CreateClient().PostAsync(url, new FormUrlEncodedContent(form));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Starts a request for the user and returns its auth_req_id and the link sent to the user.</summary>
    private async Task<(string AuthReqId, string Link)> StartAsync(string loginHint)
    {
        var started = await PostAsync("connect/ciba", ("login_hint", loginHint), ("scope", "openid books.read offline_access"), ("binding_message", "Code 42"));
        // The latest posted body is taken as this request's notification; only the link's path is
        // kept, so it can be requested on a test client.
        var link = _factory.Posted.Select(body => JsonDocument.Parse(body).RootElement.GetProperty("link").GetString()!).Last();
        return (started.GetProperty("auth_req_id").GetString()!, new Uri(link).AbsolutePath);
    }

    /// <summary>
    /// Polls with the CIBA grant type; before approval the answer is an error, not tokens.
    /// </summary>
    private Task<JsonElement> PollAsync(string authReqId) =>
        PostAsync("connect/token", ("grant_type", "urn:openid:params:grant-type:ciba"), ("auth_req_id", authReqId));

    /// <summary>
    /// Null when the answer has no error field.
    /// </summary>
    private static string? Error(JsonElement response) => response.TryGetProperty("error", out var error) ? error.GetString() : null;

    [Fact]
    public async Task UnknownLoginHintIsRefused()
    {
        var response = await PostAsync("connect/ciba", ("login_hint", "nobody@jalralor.test"), ("scope", "openid"));

        Assert.Equal("User not found", response.GetProperty("error_description").GetString());
    }

    [Fact]
    public async Task ApprovedRequestGivesTokensOnlyToItsUser()
    {
        var user = await _factory.RegisterAsync("frank@jalralor.test");
        var other = await _factory.RegisterAsync("grace@jalralor.test");
        var (authReqId, link) = await StartAsync("frank@jalralor.test");

        Assert.Equal("authorization_pending", Error(await PollAsync(authReqId)));
        // Redirects are followed, so the final request path shows that another user is sent to
        // AccessDenied.
        Assert.Equal("/Identity/Account/AccessDenied", (await other.GetAsync(link)).RequestMessage!.RequestUri!.AbsolutePath);
        // The owner sees the binding message given at start.
        Assert.Contains("Message : Code 42", await ReadAsync(await user.GetAsync(link)));
        Assert.Contains("Demande approuvée.", await ReadAsync(await PostFormAsync(user, link, ("approved", "true"))));

        var tokens = await PollAsync(authReqId);
        Assert.True(tokens.TryGetProperty("access_token", out _));
        // The offline_access scope asked at start yields a refresh token, which must then work
        // with the refresh_token grant.
        var renewed = await PostAsync("connect/token", ("grant_type", "refresh_token"), ("refresh_token", tokens.GetProperty("refresh_token").GetString()!));
        Assert.True(renewed.TryGetProperty("access_token", out _));
    }

    [Fact]
    public async Task DeniedRequestGivesAccessDenied()
    {
        var user = await _factory.RegisterAsync("heidi@jalralor.test");
        var (authReqId, link) = await StartAsync("heidi@jalralor.test");

        Assert.Contains("Demande refusée.", await ReadAsync(await PostFormAsync(user, link, ("approved", "false"))));

        // After a denial, polling reports access_denied.
        Assert.Equal("access_denied", Error(await PollAsync(authReqId)));
    }
}
