/*
 * An Entity Framework Core context holding the ASP.NET Core Identity tables, with ApplicationUser
 * as its user type.
 */
using Jalralor.Sso.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Jalralor.Sso.Data;

public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : IdentityDbContext<ApplicationUser>(options)
{
}
