using Jalralor.Oauth;
using Microsoft.Extensions.DependencyInjection;
using System;
namespace Jalralor.Oauth
{
    public static class OAuthServiceCollectionExtension
    {
        /// <summary>
        /// Adds the oauth service.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="options">The options.</param>
        /// <exception cref="ArgumentNullException">options</exception>
        public static IServiceCollection AddOauthService(this IServiceCollection services, Action<OAuthServiceOptions> options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            services.Configure(options);
            services.AddSingleton(s => s.GetRequiredService<Microsoft.Extensions.Options.IOptions<OAuthServiceOptions>>().Value);
            services.AddHttpClient<DefaultOAuthService>((provider, client) =>
            {
                var opt = provider.GetRequiredService<OAuthServiceOptions>();
                client.BaseAddress = opt.Authority;
            });

            services.AddSingleton<IOAuthService, DefaultOAuthService>();
            return services;
        }
    }
}
