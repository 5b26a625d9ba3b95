/*
 * Notifies the user of a pending backchannel (CIBA) login request by building a link from a fixed
 * base address and the request's InternalId, then handing it to the injected ICibaSender.
 */
using Duende.IdentityServer.Services;
using Jalralor.Sso.Data;
using Jalralor.Sso.Services;

namespace Jalralor.Sso.Ciba;

public class BackchannelAuthenticationUserNotificationService : IBackchannelAuthenticationUserNotificationService
{
    private readonly ICibaSender _sender;

    public BackchannelAuthenticationUserNotificationService(ICibaSender sender)
    {
        _sender = sender;
    }

    public async Task SendLoginRequestAsync(Duende.IdentityServer.Models.BackchannelUserLoginRequest request)
    {
        // The InternalId is appended directly to the base path, so the link is unique to this
        // login request.
        await _sender.SendCibaNotificationAsync("https://localhost:5000/ciba/" + request.InternalId);
    }
}
