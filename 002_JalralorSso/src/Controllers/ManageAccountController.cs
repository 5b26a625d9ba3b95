/*
 * Lets a signed-in user manage two-factor sign-in: choosing email, SMS or an authenticator app as
 * the second factor, turning it off, resetting the authenticator key and issuing recovery codes.
 * Each setup pairs a GET that sends or shows a code with a POST that verifies it, records the
 * provider on the user and enables two-factor. Nearly every action first resolves the user from
 * the current principal and returns 404 if none is found. Recovery codes and status messages move
 * between actions through TempData, so they survive a single redirect.
 */
using Jalralor.Sso.Extensions;
using Jalralor.Sso.Models;
using Jalralor.Sso.Services;
using Jalralor.Sso.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace Jalralor.Sso.Controllers;

[Authorize]
[Route("account/manage")]
public class ManageAccountController : Controller
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IStringLocalizer<ManageAccountController> _localizer;
    /// <summary>
    /// Actions pick a sender by its concrete type with First, which throws
    /// InvalidOperationException if no sender of that type is registered.
    /// </summary>
    private readonly IEnumerable<IMFASender> _mfaSenders;
    private readonly IWebHostEnvironment _env;

    /// <summary>
    /// Set just before a redirect and read by the next request's view, after which TempData drops
    /// it.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    /// <summary>
    /// Carries newly generated recovery codes across the redirect to ShowRecoveryCodes. It stays an
    /// empty array when TempData holds nothing.
    /// </summary>
    [TempData] public string[] RecoveryCodes { get; set; } = Array.Empty<string>();

    public ManageAccountController(UserManager<ApplicationUser> userManager,
        SignInManager<ApplicationUser> signInManager,
        IViewModelFactory viewModelFactory, IStringLocalizer<ManageAccountController> localizer,
        IEnumerable<IMFASender> mfaSenders, IWebHostEnvironment env)
    {
        _userManager = userManager;
        _signInManager = signInManager;
        _viewModelFactory = viewModelFactory;
        _localizer = localizer;
        _mfaSenders = mfaSenders;
        _env = env;
    }

    [HttpGet("")]
    public IActionResult Index()
    {
        return View();
    }

    [HttpGet("mfa")]
    public async Task<IActionResult> MultiFactorAuthentication()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        var isEmailConfirmed = await _userManager.IsEmailConfirmedAsync(user);

        // Each flag is read separately so the view can show which factor is set up, whether
        // two-factor is on, whether this browser is remembered and how many recovery codes remain.
        var model = new MultiFactorAuthenticationViewModel
        {
            IsEmailProviderActivated = await _userManager.IsEmailProviderActivatedAsync(user),
            IsPhoneProviderActivated = await _userManager.IsPhoneProviderActivatedAsync(user),
            IsAuthenticatorActivated = await _userManager.IsAuthenticatorActivatedAsync(user),
            Is2faEnabled = await _userManager.GetTwoFactorEnabledAsync(user),
            IsMachineRemembered = await _signInManager.IsTwoFactorClientRememberedAsync(user),
            RecoveryCodesLeft = await _userManager.CountRecoveryCodesAsync(user)
        };

        return View(model);
    }

    [HttpGet("enable-email")]
    public async Task<IActionResult> EnableEmail2FA()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // The code comes from the token provider registered as "Email". EnableEmail2FAPost must
        // verify it with the same provider name.
        var token = await _userManager.GenerateTwoFactorTokenAsync(user, "Email");
        await _mfaSenders.First(sender => sender is EmailService).SendCode(token, user.Email!);
        // code in view data for testing only
        if (_env.IsDevelopment())
            return View(new EnableEmailViewModel {Code = token});
        // Outside Development the view gets no model, so the code reaches the user only through
        // the sent email.
        return View();
    }

    [HttpPost("enable-email")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableEmail2FAPost(EnableEmailViewModel model)
    {
        // An invalid post re-renders the GET view by path without a model.
        if (!ModelState.IsValid)
        {
            return View("~/Views/ManageAccount/EnableEmail2FA.cshtml");
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        var isValidToken = await _userManager.VerifyTwoFactorTokenAsync(user, "Email", model.Code);
        if (!isValidToken)
        {
            ModelState.AddModelError("Code", _localizer["InvalidCode"]!);
            return View("~/Views/ManageAccount/EnableEmail2FA.cshtml");
        }

        // The provider is set on the entity before the UserManager calls below, which save the
        // user, so it is stored along with those changes.
        user.TwoFactorsAuthenticationProvider = "Email";
        // A correct emailed code is taken as proof of the address. An unconfirmed email is
        // confirmed by generating a confirmation token and consuming it at once.
        if (!user.EmailConfirmed)
        {
            var emailConfirmationToken = await _userManager.GenerateEmailConfirmationTokenAsync(user);
            await _userManager.ConfirmEmailAsync(user, emailConfirmationToken);
        }

        var enable2faResult = await _userManager.SetTwoFactorEnabledAsync(user, true);
        // Any result other than IdentityResult.Success re-renders the form with the invalid-code
        // message.
        if (enable2faResult != IdentityResult.Success)
        {
            ModelState.AddModelError("Code", _localizer["InvalidCode"]!);
            return View("~/Views/ManageAccount/EnableEmail2FA.cshtml");
        }

        return RedirectToAction(nameof(MultiFactorAuthentication));
    }

    [HttpGet("enable-sms")]
    public async Task<IActionResult> EnableSms2FA()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // With no stored number there is nowhere to text the code, so the user goes to
        // SetPhoneNumber, which redirects back here on success.
        if (string.IsNullOrEmpty(user.PhoneNumber))
        {
            return RedirectToAction("SetPhoneNumber");
        }

        var token = await _userManager.GenerateTwoFactorTokenAsync(user, "Phone");
        await _mfaSenders.First(sender => sender is SmsService).SendCode(token, user.PhoneNumber);
        // code in view data for testing only
        if (_env.IsDevelopment())
            return View(new EnableSmsViewModel {Code = token});
        return View();
    }

    [HttpGet("phone-number")]
    public async Task<IActionResult> SetPhoneNumber()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        return View();
    }

    [HttpPost("phone-number")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetPhoneNumberPost(SetPhoneNumberViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The posted model is passed back so the entered number stays in the form.
            return View("~/Views/ManageAccount/SetPhoneNumber.cshtml", model);
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // Identity stores the new number as unconfirmed. Each error is added to ModelState under
        // its error code.
        var result = await _userManager.SetPhoneNumberAsync(user, model.PhoneNumber);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(error.Code, error.Description);
            }

            return View("~/Views/ManageAccount/SetPhoneNumber.cshtml", model);
        }

        return RedirectToAction("EnableSms2FA");
    }

    [HttpPost("enable-sms")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableSms2FAPost(EnableEmailViewModel model)
    {
        if (!ModelState.IsValid)
        {
            return View("~/Views/ManageAccount/EnableSms2FA.cshtml");
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // Verified with the "Phone" provider, the same one EnableSms2FA used to generate the
        // texted code.
        var isValidToken = await _userManager.VerifyTwoFactorTokenAsync(user, "Phone", model.Code);
        if (!isValidToken)
        {
            ModelState.AddModelError("Code", _localizer["InvalidCode"]!);
            return View("~/Views/ManageAccount/EnableSms2FA.cshtml");
        }

        user.TwoFactorsAuthenticationProvider = "Phone";
        // A correct texted code proves the phone is reachable. A change token for the current
        // number is generated and applied at once, which marks the number confirmed and saves the
        // user together with the provider set above.
        var phoneNumberChangeCode = await _userManager.GenerateChangePhoneNumberTokenAsync(user, user.PhoneNumber);
        await _userManager.ChangePhoneNumberAsync(user, user.PhoneNumber, phoneNumberChangeCode);

        var enable2faResult = await _userManager.SetTwoFactorEnabledAsync(user, true);
        if (enable2faResult != IdentityResult.Success)
        {
            ModelState.AddModelError("Code", _localizer["InvalidCode"]!);
            return View("~/Views/ManageAccount/EnableSms2FA.cshtml");
        }

        return RedirectToAction(nameof(MultiFactorAuthentication));
    }

    [HttpGet("enable-authenticator")]
    public async Task<IActionResult> EnableAuthenticator()
    {
        // A null model from the factory is answered with 404.
        var viewModel = await _viewModelFactory.CreateEnableAuthenticatorViewModel();
        if (viewModel == null)
        {
            return NotFound();
        }

        return View(viewModel);
    }

    [HttpPost("enable-authenticator")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableAuthenticatorPost(EnableAuthenticatorViewModel viewModel)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // On invalid input the view is rebuilt from a fresh factory model, not from the posted
        // one.
        if (!ModelState.IsValid)
        {
            var vm = await _viewModelFactory.CreateEnableAuthenticatorViewModel();
            if (viewModel == null)
            {
                return NotFound();
            }

            return View("~/Views/ManageAccount/EnableAuthenticator.cshtml", vm);
        }

        // Separators are stripped before checking, so "123 456" or "123-456" both become "123456".
        var verificationCode = viewModel.Code.Replace(" ", string.Empty).Replace("-", string.Empty);

        // Uses the authenticator provider name from Identity's configured options, not a literal
        // string.
        var is2faTokenValid =
            await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider,
                verificationCode);

        if (!is2faTokenValid)
        {
            ModelState.AddModelError("Code", _localizer["InvalidCode"]!);
            var vm = await _viewModelFactory.CreateEnableAuthenticatorViewModel();
            if (viewModel == null)
            {
                return NotFound();
            }
            return View("~/Views/ManageAccount/EnableAuthenticator.cshtml", vm);
        }

        user.TwoFactorsAuthenticationProvider = "Authenticator";
        // This call also saves the provider set on the line above. Its result is not checked.
        await _userManager.SetTwoFactorEnabledAsync(user, true);
        // Recovery codes are issued here only when the user has none. In that case 10 are
        // generated, placed in TempData and shown once; otherwise the user goes straight back to
        // the overview.
        if (await _userManager.CountRecoveryCodesAsync(user) == 0)
        {
            var recoveryCodes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 10) ??
                                Enumerable.Empty<string>();
            RecoveryCodes = recoveryCodes.ToArray();
            return RedirectToAction("ShowRecoveryCodes");
        }

        return RedirectToAction("MultiFactorAuthentication");
    }

    [HttpGet("show-recovery-codes")]
    public IActionResult ShowRecoveryCodes()
    {
        // Reading TempData consumes it, so a reload or a direct visit finds no codes and goes back
        // to the overview instead of showing an empty list.
        if (RecoveryCodes == null || RecoveryCodes.Length == 0)
        {
            return RedirectToAction("MultiFactorAuthentication");
        }

        return View();
    }

    [HttpGet("disable-2fa")]
    public async Task<IActionResult> Disable2fa()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // Asking to turn off two-factor when it is already off throws instead of showing the
        // confirmation page.
        if (!await _userManager.GetTwoFactorEnabledAsync(user))
        {
            throw new InvalidOperationException(_localizer["CannotDisable2FA"]!);
        }

        return View();
    }

    [HttpPost("disable-2fa")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Disable2faPost()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        var disable2faResult = await _userManager.SetTwoFactorEnabledAsync(user, false);
        if (!disable2faResult.Succeeded)
        {
            // A failed update throws rather than returning to the page, so StatusMessage is only
            // set on success.
            throw new InvalidOperationException(_localizer["UnexpectedError"]!);
        }

        StatusMessage = _localizer["Disable2FASuccess"]!;
        return RedirectToAction(nameof(MultiFactorAuthentication));
    }

    [HttpGet("generate-recovery-codes")]
    public async Task<IActionResult> GenerateRecoveryCodes()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        var isTwoFactorEnabled = await _userManager.GetTwoFactorEnabledAsync(user);

        if (!isTwoFactorEnabled)
        {
            // Recovery codes are only offered while two-factor is on. The POST repeats this check
            // because it can be called directly.
            throw new InvalidOperationException(_localizer["CannotGenerateRecoveryCodes"]!);
        }

        return View();
    }

    [HttpPost("generate-recovery-codes")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> GenerateRecoveryCodesPost()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        var isTwoFactorEnabled = await _userManager.GetTwoFactorEnabledAsync(user);
        if (!isTwoFactorEnabled)
        {
            throw new InvalidOperationException(_localizer["CannotGenerateRecoveryCodes"]!);
        }

        // New codes replace the previous set, so older unused codes stop working. The ?? turns a
        // null result into an empty array.
        var recoveryCodes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 10) ??
                            Enumerable.Empty<string>();

        RecoveryCodes = recoveryCodes.ToArray();

        StatusMessage = _localizer["NewRecoveryCodesGenerated"]!;
        return RedirectToAction("ShowRecoveryCodes");
    }

    [HttpGet("reset-authenticator")]
    public async Task<IActionResult> ResetAuthenticator()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        return View();
    }

    [HttpPost("reset-authenticator")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetAuthenticatorPost()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return NotFound();
        }

        // Two-factor is turned off before the key is reset, so sign-in does not demand codes from
        // an authenticator whose key no longer matches. The user is then sent to
        // EnableAuthenticator to set up the new key.
        await _userManager.SetTwoFactorEnabledAsync(user, false);
        await _userManager.ResetAuthenticatorKeyAsync(user);

        // Resetting the key changes the security stamp, so the sign-in cookie is reissued here to
        // keep the current session valid.
        await _signInManager.RefreshSignInAsync(user);
        StatusMessage = _localizer["KeyReseted"]!;
        return RedirectToAction(nameof(EnableAuthenticator));
    }
}
