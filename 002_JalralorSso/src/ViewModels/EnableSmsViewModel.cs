/*
 * Carries the Code posted to turn on SMS, empty until bound.
 */
namespace Jalralor.Sso.ViewModels;

public class EnableSmsViewModel
{
    public string Code { get; set; } = string.Empty;
}
