namespace Jalralor.Sso.Services;

/// <summary>
/// Posts codes as JSON to the SMS gateway URL of the settings (Notifications section).
/// </summary>
public class SmsService : IMFASender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public SmsService(IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    public async Task SendCode(string code, string destination)
    {
        var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(_configuration["Notifications:SmsGatewayUrl"],
            new { to = destination, message = $"Votre code de vérification est {code}" });
        response.EnsureSuccessStatusCode();
    }
}
