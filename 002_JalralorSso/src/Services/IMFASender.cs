namespace Jalralor.Sso.Services;

/// <summary>
/// Sends a two-factor code to the user's email address or phone number.
/// </summary>
public interface IMFASender
{
    Task SendCode(string code, string destination);
}
