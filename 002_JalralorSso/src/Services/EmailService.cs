using System.Net.Mail;

namespace Jalralor.Sso.Services;

/// <summary>
/// Sends codes by SMTP to the host and port of the settings (Notifications section).
/// </summary>
public class EmailService : IMFASender
{
    private readonly IConfiguration _configuration;

    public EmailService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task SendCode(string code, string destination)
    {
        using var client = new SmtpClient(_configuration["Notifications:SmtpHost"], _configuration.GetValue<int>("Notifications:SmtpPort"));
        await client.SendMailAsync(_configuration["Notifications:From"]!, destination, "Code de vérification",
            $"Votre code de vérification est {code}");
    }
}
