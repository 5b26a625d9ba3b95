/*
 * Page model for the shared error page, open to anonymous users and never cached, which gives the
 * view an identifier that ties the failure to its request.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Jalralor.Sso.Areas.Identity.Pages
{
    [AllowAnonymous]
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public class ErrorModel : PageModel
    {
        public string? RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

        public void OnGet()
        {
            // The current diagnostic activity's Id is used when there is one; otherwise the
            // server's per-request trace identifier is used, so RequestId is normally set.
            RequestId =  Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        }
    }
}
