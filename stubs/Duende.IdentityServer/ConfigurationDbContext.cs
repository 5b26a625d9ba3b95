// Stands in for Duende IdentityServer, which is not served here: its configuration store holds
// OpenIddict's entities (applications, scopes, authorizations, tokens).
using Microsoft.EntityFrameworkCore;

namespace Duende.IdentityServer.EntityFramework.DbContexts
{
    public class ConfigurationDbContext(DbContextOptions<ConfigurationDbContext> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.UseOpenIddict();
        }
    }
}

namespace Duende.IdentityServer.EntityFramework.Options
{
    public class ConfigurationStoreOptions
    {
        public Action<DbContextOptionsBuilder>? ConfigureDbContext { get; set; }
    }
}
