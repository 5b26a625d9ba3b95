/*
 * Serves the authenticated home page and an anonymous error page. The error page shows
 * IdentityServer's stored error details only in Development; in every other environment it shows a
 * fixed generic message.
 */
using Duende.IdentityServer.Services;
using Duende.IdentityServer.Stores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jalralor.Sso.Controllers;

[Authorize]
public class HomeController : Controller
{
    private readonly IIdentityServerInteractionService _interactionService;
    private readonly IWebHostEnvironment _env;

    public HomeController(IIdentityServerInteractionService interactionService, IWebHostEnvironment env)
    {
        _interactionService = interactionService;
        _env = env;
    }
    
    public IActionResult Index()
    {
        return View();
    }

    [HttpGet("error")]
    [AllowAnonymous]
    public async Task<IActionResult> Error(string errorId)
    {
        Duende.IdentityServer.Models.ErrorMessage? error = null;
        // Error details are looked up by errorId only in Development, so other environments never
        // show them.
        if (_env.IsDevelopment())
            error = await _interactionService.GetErrorContextAsync(errorId);
        // This fallback applies in every other environment, and also in Development when the
        // lookup finds nothing for the id.
        error ??= new Duende.IdentityServer.Models.ErrorMessage
        {
            ErrorDescription = "Une erreur est survenue merci de contacter l'administrateur si le problème persiste"
        };

        return View(error);
    }
}
