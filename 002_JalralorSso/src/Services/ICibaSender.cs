namespace Jalralor.Sso.Services;

/// <summary>
/// Sends the user the link where a CIBA request is approved.
/// </summary>
public interface ICibaSender
{
    Task SendCibaNotificationAsync(string link);
}
