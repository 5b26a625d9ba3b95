using System.Security.Claims;
using Duende.IdentityServer.Models;
using Duende.IdentityServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jalralor.Sso.Controllers;

/// <summary>
/// The page that a CIBA notification links to: the user that the request names approves or denies it.
/// </summary>
[Authorize]
[Route("ciba/{id}")]
public class CibaController : Controller
{
    private readonly IBackchannelAuthenticationInteractionService _interactionService;

    public CibaController(IBackchannelAuthenticationInteractionService interactionService)
    {
        _interactionService = interactionService;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(string id)
    {
        var request = await _interactionService.GetLoginRequestByInternalIdAsync(id);
        return Refusal(request) ?? View(request);
    }

    [HttpPost("")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Complete(string id, bool approved)
    {
        var refusal = Refusal(await _interactionService.GetLoginRequestByInternalIdAsync(id));
        if (refusal != null)
        {
            return refusal;
        }

        await _interactionService.CompleteLoginRequestAsync(id, approved);
        return View("Completed", approved);
    }

    /// <summary>
    /// 404 for an unknown, expired or answered request; 403 for a user other than its subject.
    /// </summary>
    private IActionResult? Refusal(BackchannelUserLoginRequest? request)
    {
        if (request == null)
        {
            return NotFound();
        }

        return request.Subject.FindFirstValue("sub") == User.FindFirstValue(ClaimTypes.NameIdentifier) ? null : Forbid();
    }
}
