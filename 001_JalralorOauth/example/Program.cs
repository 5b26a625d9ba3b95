using Jalralor.Oauth;
using Microsoft.Extensions.DependencyInjection;

// Usage: [authority] [client id] [client secret] [scope] [refresh token]
string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;

var services = new ServiceCollection();
services.AddOauthService(options =>
{
    options.Authority = new Uri(Arg(0, "https://localhost:5000/"));
    options.ClientId = Arg(1, "books.client");
    options.ClientSecret = Arg(2, "books-secret");
    options.Scopes.Add(Arg(3, "books.read"));
});

var oauthService = services.BuildServiceProvider().GetRequiredService<IOAuthService>();
if (args.Length > 4)
{
    // No access token and no expiry: the next call renews with the refresh_token grant.
    oauthService.SetInitialState("Bearer", string.Empty, args[4], string.Empty);
}

var (tokenType, token) = await oauthService.GetAccessToken();
if (string.IsNullOrEmpty(token))
{
    Console.WriteLine("No token: the authority could not be reached or refused the request.");
}

Console.WriteLine($"{tokenType} {token}");
