// Stands in for Duende IdentityServer, which is not served here: its registration calls, handing the
// protocol work (discovery, keys, authorize, token, introspection) to OpenIddict.
using Duende.IdentityServer.EntityFramework.DbContexts;
using Duende.IdentityServer.EntityFramework.Options;
using Duende.IdentityServer.Models;
using Duende.IdentityServer.Services;
using Duende.IdentityServer.Stores;
using Duende.IdentityServer.Validation;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;

namespace Microsoft.Extensions.DependencyInjection;

public class IdentityServerBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public static class IdentityServerServiceCollectionExtensions
{
    public const string CibaGrantType = "urn:openid:params:grant-type:ciba";

    public static IdentityServerBuilder AddIdentityServer(this IServiceCollection services)
    {
        services.AddSingleton<InMemoryErrorMessageStore>();
        services.AddSingleton<InMemoryBackchannelLoginRequestStore>();
        services.AddTransient<IIdentityServerInteractionService, DefaultIdentityServerInteractionService>();
        services.AddTransient<IBackchannelAuthenticationInteractionService, DefaultBackchannelAuthenticationInteractionService>();
        services.AddHostedService<ConfigurationSeeder>();

        services.AddOpenIddict()
            .AddCore(options => options.UseEntityFrameworkCore().UseDbContext<ConfigurationDbContext>())
            .AddServer(options =>
            {
                options.SetAuthorizationEndpointUris("connect/authorize")
                    .SetTokenEndpointUris("connect/token")
                    .SetIntrospectionEndpointUris("connect/introspect");
                options.AllowAuthorizationCodeFlow().RequireProofKeyForCodeExchange()
                    .AllowClientCredentialsFlow()
                    .AllowRefreshTokenFlow()
                    .AllowCustomFlow(CibaGrantType);
                options.AddDevelopmentEncryptionCertificate().AddDevelopmentSigningCertificate().DisableAccessTokenEncryption();
                options.UseAspNetCore().EnableAuthorizationEndpointPassthrough().EnableTokenEndpointPassthrough();

                // GET connect/token is the SSO's own endpoint (ConnectController): leave it to MVC.
                options.AddEventHandler<ProcessRequestContext>(handler => handler
                    .UseInlineHandler(context =>
                    {
                        if (context.EndpointType == OpenIddictServerEndpointType.Token &&
                            HttpMethods.IsGet(context.Transaction.GetHttpRequest()!.Method))
                        {
                            context.SkipRequest();
                        }

                        return default;
                    })
                    .SetOrder(OpenIddictServerHandlers.InferEndpointType.Descriptor.Order + 1));

                // Clients whose settings ask for reference tokens get opaque access tokens.
                options.AddEventHandler<GenerateTokenContext>(handler => handler
                    .UseInlineHandler(context =>
                    {
                        var clients = context.Transaction.GetHttpRequest()!.HttpContext.RequestServices.GetRequiredService<IEnumerable<Client>>();
                        if (context.TokenType == TokenTypeIdentifiers.AccessToken &&
                            clients.Any(client => client.ClientId == context.ClientId && client.AccessTokenType == "Reference"))
                        {
                            context.IsReferenceToken = context.PersistTokenPayload = true;
                        }

                        return default;
                    })
                    .SetOrder(int.MinValue));

                // An authorize error that cannot go back to its client is kept and shown at /error.
                options.AddEventHandler<ApplyAuthorizationResponseContext>(handler => handler
                    .UseInlineHandler(context =>
                    {
                        if (context.Error == null || !string.IsNullOrEmpty(context.RedirectUri)) return default;
                        var http = context.Transaction.GetHttpRequest()!.HttpContext;
                        var errorId = http.RequestServices.GetRequiredService<InMemoryErrorMessageStore>().Add(new ErrorMessage
                        {
                            Error = context.Error,
                            ErrorDescription = context.Response.ErrorDescription
                        });
                        http.Response.Redirect("/error?errorId=" + errorId);
                        context.HandleRequest();
                        return default;
                    })
                    .SetOrder(OpenIddictServerAspNetCoreHandlers.ProcessStatusCodePagesErrorResponse<ApplyAuthorizationResponseContext>.Descriptor.Order - 1));
            });

        return new IdentityServerBuilder(services);
    }

    public static IdentityServerBuilder AddConfigurationStore(this IdentityServerBuilder builder, Action<ConfigurationStoreOptions> configure)
    {
        var options = new ConfigurationStoreOptions();
        configure(options);
        builder.Services.AddDbContext<ConfigurationDbContext>(db => options.ConfigureDbContext?.Invoke(db));
        return builder;
    }

    public static IdentityServerBuilder AddInMemoryClients(this IdentityServerBuilder builder, IConfigurationSection section)
    {
        builder.Services.AddSingleton<IEnumerable<Client>>(section.Get<List<Client>>() ?? new List<Client>());
        return builder;
    }

    public static IdentityServerBuilder AddInMemoryApiScopes(this IdentityServerBuilder builder, IConfigurationSection section)
    {
        builder.Services.AddSingleton<IEnumerable<ApiScope>>(section.Get<List<ApiScope>>() ?? new List<ApiScope>());
        return builder;
    }

    public static IdentityServerBuilder AddBackchannelAuthenticationUserValidator<T>(this IdentityServerBuilder builder)
        where T : class, IBackchannelAuthenticationUserValidator
    {
        builder.Services.AddTransient<IBackchannelAuthenticationUserValidator, T>();
        return builder;
    }

    public static IdentityServerBuilder AddBackchannelAuthenticationUserNotificationService<T>(this IdentityServerBuilder builder)
        where T : class, IBackchannelAuthenticationUserNotificationService
    {
        builder.Services.AddTransient<IBackchannelAuthenticationUserNotificationService, T>();
        return builder;
    }

    /// <summary>
    /// Writes the settings' clients and scopes into OpenIddict's store, once each.
    /// </summary>
    private sealed class ConfigurationSeeder(IServiceProvider services, IEnumerable<Client> clients, IEnumerable<ApiScope> scopes) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            using var scope = services.CreateScope();
            var applicationManager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
            var scopeManager = scope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();

            foreach (var apiScope in scopes)
            {
                if (await scopeManager.FindByNameAsync(apiScope.Name, cancellationToken) != null) continue;
                var descriptor = new OpenIddictScopeDescriptor { Name = apiScope.Name };
                descriptor.Resources.UnionWith(apiScope.Resources);
                await scopeManager.CreateAsync(descriptor, cancellationToken);
            }

            foreach (var client in clients)
            {
                if (await applicationManager.FindByClientIdAsync(client.ClientId, cancellationToken) != null) continue;
                var descriptor = new OpenIddictApplicationDescriptor
                {
                    ClientId = client.ClientId,
                    ClientSecret = client.ClientSecret,
                    ClientType = client.ClientSecret == null ? ClientTypes.Public : ClientTypes.Confidential,
                };
                descriptor.Permissions.UnionWith(client.AllowedGrantTypes.Select(grant => Permissions.Prefixes.GrantType + grant));
                descriptor.Permissions.UnionWith(client.AllowedScopes.Select(name => Permissions.Prefixes.Scope + name));
                descriptor.RedirectUris.UnionWith(client.RedirectUris.Select(uri => new Uri(uri)));
                if (client.AllowedGrantTypes.Count > 0) descriptor.Permissions.Add(Permissions.Endpoints.Token);
                if (client.ClientSecret != null) descriptor.Permissions.Add(Permissions.Endpoints.Introspection);
                if (client.AllowedGrantTypes.Contains(GrantTypes.AuthorizationCode))
                {
                    descriptor.Permissions.UnionWith([Permissions.Endpoints.Authorization, Permissions.ResponseTypes.Code]);
                    descriptor.Requirements.Add(Requirements.Features.ProofKeyForCodeExchange);
                }

                await applicationManager.CreateAsync(descriptor, cancellationToken);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
