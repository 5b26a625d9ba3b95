/*
 * Holds on/off flags for each second factor, 2FA and a remembered browser, plus the count of
 * recovery codes left, for a page to display.
 */
namespace Jalralor.Sso.ViewModels;

public class MultiFactorAuthenticationViewModel
{
    public bool IsEmailProviderActivated { get; set; }
    public bool IsPhoneProviderActivated { get; set; }
    public bool IsAuthenticatorActivated { get; set; }
    public bool Is2faEnabled { get; set; }
    public bool IsMachineRemembered { get; set; }
    public int RecoveryCodesLeft { get; set; }
}
