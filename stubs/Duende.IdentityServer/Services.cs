// Stands in for Duende IdentityServer, which is not served here: the services that the SSO calls.
using Duende.IdentityServer.Models;
using Duende.IdentityServer.Stores;

namespace Duende.IdentityServer.Services;

/// <summary>
/// Tells the user of a CIBA request where to approve it.
/// </summary>
public interface IBackchannelAuthenticationUserNotificationService
{
    Task SendLoginRequestAsync(BackchannelUserLoginRequest request);
}

public interface IIdentityServerInteractionService
{
    /// <summary>The stored error of a failed authorize request, or null for an unknown id.</summary>
    Task<ErrorMessage?> GetErrorContextAsync(string errorId);
}

/// <summary>
/// Reads and completes CIBA requests for the page that the user approves them on.
/// </summary>
public interface IBackchannelAuthenticationInteractionService
{
    /// <summary>The pending request, or null when it is unknown, expired or already completed.</summary>
    Task<BackchannelUserLoginRequest?> GetLoginRequestByInternalIdAsync(string id);
    Task CompleteLoginRequestAsync(string internalId, bool approved);
}

public class DefaultIdentityServerInteractionService(InMemoryErrorMessageStore errors) : IIdentityServerInteractionService
{
    public Task<ErrorMessage?> GetErrorContextAsync(string errorId) => Task.FromResult(errors.Find(errorId));
}

public class DefaultBackchannelAuthenticationInteractionService(InMemoryBackchannelLoginRequestStore requests) : IBackchannelAuthenticationInteractionService
{
    public Task<BackchannelUserLoginRequest?> GetLoginRequestByInternalIdAsync(string id) =>
        Task.FromResult(requests.FindByInternalId(id) is { IsApproved: null } request ? request : null);

    public Task CompleteLoginRequestAsync(string internalId, bool approved)
    {
        if (requests.FindByInternalId(internalId) is { } request) request.IsApproved = approved;
        return Task.CompletedTask;
    }
}
