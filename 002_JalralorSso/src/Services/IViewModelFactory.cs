using Jalralor.Sso.ViewModels;

namespace Jalralor.Sso.Services;

public interface IViewModelFactory
{
    /// <summary>The current user's authenticator key and otpauth URI; null when no user resolves.</summary>
    Task<EnableAuthenticatorViewModel?> CreateEnableAuthenticatorViewModel();
}
