namespace Jalralor.Sso.Services;

/// <summary>
/// Posts the link as JSON to the CIBA notification URL of the settings (Notifications section).
/// </summary>
public class CibaSender : ICibaSender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public CibaSender(IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    public async Task SendCibaNotificationAsync(string link)
    {
        var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(_configuration["Notifications:CibaNotificationUrl"], new { link });
        response.EnsureSuccessStatusCode();
    }
}
