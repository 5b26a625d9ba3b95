// Stands in for Duende IdentityServer, which is not served here: what it keeps, kept in memory.
using System.Collections.Concurrent;
using Duende.IdentityServer.Models;

namespace Duende.IdentityServer.Stores;

public class InMemoryErrorMessageStore
{
    private readonly ConcurrentDictionary<string, ErrorMessage> _errors = new();

    public string Add(ErrorMessage error)
    {
        var id = Guid.NewGuid().ToString("N");
        _errors[id] = error;
        return id;
    }

    public ErrorMessage? Find(string? id) => id != null && _errors.TryGetValue(id, out var error) ? error : null;
}

/// <summary>
/// CIBA requests until they expire.
/// </summary>
public class InMemoryBackchannelLoginRequestStore
{
    private readonly ConcurrentDictionary<string, BackchannelUserLoginRequest> _requests = new();

    public void Add(BackchannelUserLoginRequest request) => _requests[request.InternalId] = request;

    public BackchannelUserLoginRequest? FindByInternalId(string id) =>
        _requests.TryGetValue(id, out var request) && request.ExpiresAt > DateTime.UtcNow ? request : null;

    public BackchannelUserLoginRequest? FindByAuthenticationRequestId(string? id) =>
        _requests.Values.FirstOrDefault(request => request.AuthenticationRequestId == id && request.ExpiresAt > DateTime.UtcNow);

    public void Remove(BackchannelUserLoginRequest request) => _requests.TryRemove(request.InternalId, out _);
}
