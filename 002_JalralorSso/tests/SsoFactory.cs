using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;

namespace Jalralor.Sso.Tests;

/// <summary>
/// The SSO's own Program on a temporary SQLite file, its mail sent to an SMTP listener of the test and
/// its HTTP notifications (SMS, CIBA) kept in <see cref="Posted"/>.
/// </summary>
public class SsoFactory : WebApplicationFactory<Program>
{
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"sso-{Guid.NewGuid():N}.db");
    public SimpleSmtpServer Smtp { get; } = SimpleSmtpServer.Start(FreePort());
    public List<string> Posted { get; } = new();
    public string Environment { get; set; } = "Development";

    public SsoFactory() => ClientOptions.BaseAddress = new Uri("https://localhost");

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(Environment);
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_database}");
        builder.UseSetting("Notifications:SmtpPort", Smtp.Configuration.Port.ToString());
        builder.ConfigureTestServices(services => services.ConfigureHttpClientDefaults(client =>
            client.ConfigurePrimaryHttpMessageHandler(() => new RecordingHandler(Posted))));
    }

    private sealed class RecordingHandler(List<string> posted) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = await request.Content!.ReadAsStringAsync(cancellationToken);
            lock (posted) posted.Add(body);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Smtp.Stop();
    }

    /// <summary>Posts a form of the page at url, with the page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, params (string Name, string Value)[] fields)
    {
        var page = await client.GetStringAsync(url);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))
            .Append(new("__RequestVerificationToken", token));
        return await client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>The page's text, HTML entities decoded.</summary>
    public static async Task<string> ReadAsync(HttpResponseMessage response) =>
        WebUtility.HtmlDecode(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());

    /// <summary>Registers a user through the Identity UI, which signs them in on that client.</summary>
    public async Task<HttpClient> RegisterAsync(string email, string password = "Passw0rd!")
    {
        var client = CreateClient();
        var response = await PostFormAsync(client, "/Identity/Account/Register",
            ("Input.Email", email), ("Input.Password", password), ("Input.ConfirmPassword", password));
        response.EnsureSuccessStatusCode();
        return client;
    }
}
