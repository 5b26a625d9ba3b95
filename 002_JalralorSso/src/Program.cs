/*
 * Configures and starts the SSO web host. It sets up Identity on SQLite, MVC and Razor Pages, and
 * the signing, view-model, second-factor and backchannel services. It also adds Duende
 * IdentityServer, with its configuration store in the same database and its clients and API scopes
 * read from settings. Before serving, it creates both schemas, then sets up the middleware
 * pipeline.
 */
using Duende.IdentityServer.EntityFramework.DbContexts;
using Jalralor.Sso.Ciba;
using Jalralor.Sso.Data;
using Jalralor.Sso.Models;
using Jalralor.Sso.Services;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// One connection string serves both the Identity context and the IdentityServer configuration
// store.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");

builder.Services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(connectionString));
builder.Services.AddDefaultIdentity<ApplicationUser>()
    .AddEntityFrameworkStores<ApplicationDbContext>();
builder.Services.AddLocalization(options => options.ResourcesPath = "Resources");
builder.Services.AddControllersWithViews();
builder.Services.AddRazorPages();
builder.Services.AddHttpClient();
builder.Services.AddHttpContextAccessor();
builder.Services.AddCors();

// Registered as a singleton, so one signing key lives for the whole process.
builder.Services.AddSingleton<ISigningCredentialsService, SigningCredentialsService>();
builder.Services.AddTransient<IViewModelFactory, ViewModelFactory>();
// Two IMFASender registrations: a consumer that takes IEnumerable<IMFASender> receives both and
// picks one by type.
builder.Services.AddTransient<IMFASender, EmailService>();
builder.Services.AddTransient<IMFASender, SmsService>();
builder.Services.AddTransient<ICibaSender, CibaSender>();

builder.Services.AddIdentityServer()
    .AddConfigurationStore(options => options.ConfigureDbContext = db =>
        db.UseSqlite(connectionString, sql => sql.MigrationsAssembly(typeof(Program).Assembly.FullName)))
    .AddInMemoryClients(builder.Configuration.GetSection("IdentityServer:Clients"))
    .AddInMemoryApiScopes(builder.Configuration.GetSection("IdentityServer:ApiScopes"))
    .AddBackchannelAuthenticationUserValidator<BackchannelAuthenticationUserValidator>()
    .AddBackchannelAuthenticationUserNotificationService<BackchannelAuthenticationUserNotificationService>();

var app = builder.Build();

// Identity's tables first, then the ConfigurationDb migration; the settings' clients and scopes are
// seeded when the host starts.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated creates no tables when the database already has some, so running it after
    // Migrate would leave the Identity tables missing.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
    scope.ServiceProvider.GetRequiredService<ConfigurationDbContext>().Database.Migrate();
}

app.UseHttpsRedirection();
app.UseStaticFiles();
app.UseRouting();
// The API's Swagger UI exchanges its authorization code from the browser.
app.UseCors(policy => policy.WithOrigins("https://localhost:5001").AllowAnyHeader().AllowAnyMethod());
// Sits after UseCors, so IdentityServer's endpoints answer with CORS headers, and before
// UseAuthorization, which needs the authenticated user.
app.UseIdentityServer();
app.UseAuthorization();

app.MapDefaultControllerRoute();
app.MapRazorPages();

app.Run();
