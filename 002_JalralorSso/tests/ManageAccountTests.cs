/*
 * Exercises the account pages that turn second factors on and off, through signed-in test clients.
 * Email codes are read from the test SMTP listener, SMS codes from the host's posted bodies, and
 * authenticator codes are computed from the shown key with OtpNet. Each setup is followed through
 * to the summary page. For email, it is also followed through a fresh login that must stop at
 * LoginWith2fa.
 */
using System.Text.RegularExpressions;
using OtpNet;
using static Jalralor.Sso.Tests.SsoFactory;

namespace Jalralor.Sso.Tests;

public class ManageAccountTests : IClassFixture<SsoFactory>
{
    private readonly SsoFactory _factory;

    public ManageAccountTests(SsoFactory factory) => _factory = factory;

    /// <summary>The code of the email that the SMTP listener receives next (its received list is unordered).</summary>
    private async Task<string> EmailedCodeAsync()
    {
        // Waits at most 100 times 50 ms, about five seconds, for a message to arrive.
        for (var wait = 0; wait < 100 && _factory.Smtp.ReceivedEmailCount == 0; wait++) await Task.Delay(50);
        // Single fails if more than one message is waiting; the first run of six digits in the
        // body is taken as the code.
        var code = Regex.Match(_factory.Smtp.ReceivedEmail.Single().MessageParts[0].BodyData, @"\d{6}").Value;
        // Clearing makes the next call wait for a new message instead of reading this one again.
        _factory.Smtp.ClearReceivedEmail();
        return code;
    }

    private static async Task<string> SummaryAsync(HttpClient client) => await ReadAsync(await client.GetAsync("account/manage/mfa"));

    [Fact]
    public async Task EmailCodeTurnsOnTwoFactorAndIsAskedAtLogin()
    {
        var client = await _factory.RegisterAsync("carol@jalralor.test");

        // Clears earlier mail, so only messages sent from here on are counted.
        _factory.Smtp.ClearReceivedEmail();
        // A code of "000000" must be refused before the mailed one is tried.
        var wrong = await ReadAsync(await PostFormAsync(client, "account/manage/enable-email", ("Code", "000000")));
        Assert.Contains("Le code de vérification est invalide.", wrong);
        var summary = await ReadAsync(await PostFormAsync(client, "account/manage/enable-email", ("Code", await EmailedCodeAsync())));
        Assert.Contains("Double authentification : activé", summary);
        Assert.Contains("Email : activé", summary);

        // A fresh client, without the account's cookie, starts a new login.
        var login = _factory.CreateClient();
        _factory.Smtp.ClearReceivedEmail();
        var secondStep = await ReadAsync(await PostFormAsync(login, "/Identity/Account/Login",
            ("Input.Email", "carol@jalralor.test"), ("Input.Password", "Passw0rd!")));
        // The greeting's absence shows the password step did not complete the sign-in.
        Assert.DoesNotContain("Bonjour", secondStep);
        // The code read here is the one sent by LoginWith2fa's GET when the login redirected
        // there.
        var home = await ReadAsync(await PostFormAsync(login, "/Identity/Account/LoginWith2fa", ("Code", await EmailedCodeAsync())));
        Assert.Contains("Bonjour carol@jalralor.test", home);
    }

    [Fact]
    public async Task SmsNeedsAPhoneNumberThenACode()
    {
        var client = await _factory.RegisterAsync("dave@jalralor.test");

        // Without a phone number, the SMS page redirects to the phone number page.
        var redirected = await client.GetAsync("account/manage/enable-sms");
        Assert.Equal("/account/manage/phone-number", redirected.RequestMessage!.RequestUri!.AbsolutePath);
        var empty = await ReadAsync(await PostFormAsync(client, "account/manage/phone-number", ("PhoneNumber", "")));
        Assert.Contains("The PhoneNumber field is required.", empty);
        var enable = await ReadAsync(await PostFormAsync(client, "account/manage/phone-number", ("PhoneNumber", "+33612345678")));
        Assert.Contains("Double authentification par SMS", enable);
        // The SMS is found among the posted bodies by the number's digits, and its six-digit code
        // follows "est".
        var sms = _factory.Posted.Last(body => body.Contains("612345678"));
        var summary = await ReadAsync(await PostFormAsync(client, "account/manage/enable-sms", ("Code", Regex.Match(sms, @"est (\d{6})").Groups[1].Value)));

        Assert.Contains("SMS : activé", summary);
    }

    [Fact]
    public async Task AuthenticatorRecoveryCodesDisableAndReset()
    {
        var client = await _factory.RegisterAsync("erin@jalralor.test");
        var page = await ReadAsync(await client.GetAsync("account/manage/enable-authenticator"));
        var key = Regex.Match(page, "<kbd>(.*)</kbd>").Groups[1].Value;
        // Undoes the display grouping by removing spaces and upper-casing letters before base32
        // decoding, then computes the current TOTP code.
        var code = new Totp(Base32Encoding.ToBytes(key.Replace(" ", "").ToUpperInvariant())).ComputeTotp();

        // The code is sent with a space in the middle, which must still be accepted.
        var codes = await ReadAsync(await PostFormAsync(client, "account/manage/enable-authenticator", ("Code", code[..3] + " " + code[3..])));
        // Enabling shows ten recovery codes, and regenerating shows ten new ones.
        Assert.Equal(10, Regex.Matches(codes, "<li><code>").Count);
        Assert.Contains("Codes de récupération restants : 10", await ReadAsync(await client.GetAsync("account/manage/show-recovery-codes")));
        Assert.Contains("Application d'authentification : activé", await SummaryAsync(client));

        var regenerated = await ReadAsync(await PostFormAsync(client, "account/manage/generate-recovery-codes"));
        Assert.Contains("De nouveaux codes de récupération ont été générés.", regenerated);
        Assert.Equal(10, Regex.Matches(regenerated, "<li><code>").Count);

        var disabled = await ReadAsync(await PostFormAsync(client, "account/manage/disable-2fa"));
        Assert.Contains("La double authentification a été désactivée.", disabled);
        Assert.Contains("Double authentification : désactivé", disabled);
        // Once 2FA is off, a GET of the disable page no longer succeeds.
        Assert.False((await client.GetAsync("account/manage/disable-2fa")).IsSuccessStatusCode);

        var reset = await ReadAsync(await PostFormAsync(client, "account/manage/reset-authenticator"));
        Assert.Contains("La clé de l'application d'authentification a été réinitialisée", reset);
        // The reset page must not show the old key.
        Assert.DoesNotContain(key, reset);
        Assert.Contains("Application d'authentification : désactivé", await SummaryAsync(client));
    }
}
