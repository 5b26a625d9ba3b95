using System;
using System.Collections.Generic;
using System.Linq;
namespace Jalralor.Oauth
{
    /// <summary>
    /// The oauth service options.
    /// </summary>
    public class OAuthServiceOptions
    {
        /// <summary>
        /// Gets or sets the authority.
        /// </summary>
        /// <value>The authority.</value>
        public Uri Authority { get; set; } = default!;
        /// <summary>
        /// Gets the scopes.
        /// </summary>
        /// <value>The scopes.</value>
        public List<string> Scopes { get; } = new List<string>();
        /// <summary>
        /// Gets or sets the client identifier.
        /// </summary>
        /// <value>The client identifier.</value>
        public string ClientId { get; set; } = default!;
        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        /// <value>The client secret.</value>
        public string ClientSecret { get; set; } = default!;
        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <exception cref="NullReferenceException">Authority is mandatory</exception>
        public void Validate()
        {
            if (Authority == null)
            {
                throw new NullReferenceException("Authority is mandatory");
            }

            if (string.IsNullOrEmpty(ClientId))
            {
                throw new NullReferenceException("ClientId is mandatory");
            }

            if (string.IsNullOrEmpty(ClientSecret))
            {
                throw new NullReferenceException("ClientSecret is mandatory");
            }

            if (!Scopes.Any())
            {
                throw new NullReferenceException("Scopes are mandatory");
            }
        }
    }
}
