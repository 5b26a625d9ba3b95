/*
 * Carries the required code posted to turn on email as a second factor.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalralor.Sso.ViewModels;

public class EnableEmailViewModel
{
    [Required]
    public string Code { get; set; } = string.Empty;
}
