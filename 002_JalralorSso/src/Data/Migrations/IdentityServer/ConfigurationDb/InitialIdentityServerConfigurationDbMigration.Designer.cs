using Duende.IdentityServer.EntityFramework.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Jalralor.Sso.Data.Migrations.IdentityServer.ConfigurationDb
{
    [DbContext(typeof(ConfigurationDbContext))]
    [Migration("20261214000000_InitialIdentityServerConfigurationDbMigration")]
    public partial class InitialIdentityServerConfigurationDbMigration : Migration
    {
        public InitialIdentityServerConfigurationDbMigration()
        {
        }
    }
}
