/*
 * The phone number form: the value must be present and pass the Phone format check, or binding
 * reports a model error.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalralor.Sso.ViewModels;

public class SetPhoneNumberViewModel
{
    [Required]
    [Phone]
    public string PhoneNumber { get; set; } = string.Empty;
}
