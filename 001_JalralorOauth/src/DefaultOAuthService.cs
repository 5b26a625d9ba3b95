using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Jalralor.Oauth
{
    /// <summary>
    /// The default oauth service.
    /// </summary>
    public sealed class DefaultOAuthService : IOAuthService
    {
        /// <summary>
        /// The semaphore slim.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The scopes.
        /// </summary>
        private readonly string[] _scopes;
        /// <summary>
        /// The authority.
        /// </summary>
        private readonly Uri _authority;
        /// <summary>
        /// The expiration delay mili seconds.
        /// </summary>
        private int _expirationDelayMiliSeconds;
        /// <summary>
        /// The expires.
        /// </summary>
        private DateTime _expires;
        /// <summary>
        /// The fetching new token.
        /// </summary>
        private bool _fetchingNewToken;
        /// <summary>
        /// The refresh token.
        /// </summary>
        private string _refreshToken = string.Empty;
        /// <summary>
        /// The token.
        /// </summary>
        private string _token = string.Empty;
        /// <summary>
        /// The token type.
        /// </summary>
        private string _tokenType = string.Empty;
        /// <summary>
        /// The client id.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// The client secret.
        /// </summary>
        private readonly string _clientSecret;
        /// <summary>
        /// The http client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultOAuthService"/> class.
        /// </summary>
        /// <param name="httpClientFactory">The http client factory.</param>
        /// <param name="options">The options.</param>
        /// <exception cref="ArgumentNullException">options</exception>
        public DefaultOAuthService(IHttpClientFactory httpClientFactory, OAuthServiceOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            options.Validate();
            _clientId = options.ClientId;
            _clientSecret = options.ClientSecret;
            _authority = options.Authority;
            _scopes = options.Scopes.ToArray();
            _httpClient = httpClientFactory.CreateClient(nameof(DefaultOAuthService));
        }

        /// <summary>
        /// Gets the access token asynchronous.
        /// </summary>
        /// <returns><see cref="ValueTuple"/></returns>
        public async Task<(string tokenType, string token)> GetAccessToken()
        {
            while (_fetchingNewToken)
            {
                await Task.Delay(25);
            }

            while (!IsValidToken())
            {
                if (!await FetchNewToken())
                {
                    return (string.Empty, string.Empty);
                }
            }

            return (_tokenType, _token);
        }

        /// <summary>
        /// Fetches the new token.
        /// </summary>
        /// <returns>returns true if successful</returns>
        private async Task<bool> FetchNewToken()
        {
            _fetchingNewToken = true;
            await semaphoreSlim.WaitAsync();
            try
            {
                Dictionary<string, string> values;
                if (string.IsNullOrEmpty(_refreshToken))
                {
                    // use clientcredentials flow
                    values = GetClientCredentialsFlowOptions();
                }
                else
                {
                    // use refreshtoken flow
                    values = GetRefreshTokenFlowOptions();
                }

                var content = new FormUrlEncodedContent(values);
                var response = await _httpClient.PostAsync("connect/token", content);
                var contentString = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();

                var json = JsonDocument.Parse(contentString);

                // fetch the access token
                if (json.RootElement.TryGetProperty("access_token", out var accessTokenElement))
                {
                    _token = accessTokenElement.GetString() ?? string.Empty;
                }

                // fetch the token type;
                if (json.RootElement.TryGetProperty("token_type", out var tokenTypeElement))
                {
                    _tokenType = tokenTypeElement.GetString() ?? string.Empty;
                }

                // fetch refresh token
                if (json.RootElement.TryGetProperty("refresh_token", out var refreshTokenElement))
                {
                    _refreshToken = refreshTokenElement.GetString() ?? string.Empty;
                }

                // fetch expiry
                if (json.RootElement.TryGetProperty("expires_in", out var expiresInElement))
                {
                    if (expiresInElement.TryGetInt32(out int expiresIn))
                    {
                        _expires = DateTime.UtcNow.AddSeconds(expiresIn);
                    }
                }

                return IsValidToken();
            }
            catch
            {
                _token = string.Empty;
                _refreshToken = string.Empty;
                _expires = DateTime.MinValue;
            }
            finally
            {
                semaphoreSlim.Release();
                _fetchingNewToken = false;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the current token is valid.
        /// </summary>
        /// <returns><c>true</c> if the current token is valid; otherwise, <c>false</c>.</returns>
        private bool IsValidToken()
        {
            return !string.IsNullOrEmpty(_token) && _expires > DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the client credentials flow options.
        /// </summary>
        /// <returns>Dictionary&lt;string, string&gt;</returns>
        private Dictionary<string, string> GetClientCredentialsFlowOptions()
        {
            return new Dictionary<string, string>
            {
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "grant_type", "client_credentials" },
                { "scope", string.Join(" ", _scopes) }
            };
        }

        /// <summary>
        /// Gets the refresh token flow options.
        /// </summary>
        /// <returns>Dictionary&lt;string, string&gt;</returns>
        private Dictionary<string, string> GetRefreshTokenFlowOptions()
        {
            return new Dictionary<string, string>
            {
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "grant_type", "refresh_token" },
                { "refresh_token", _refreshToken }
            };
        }

        /// <summary>
        /// Sets the initial state.
        /// </summary>
        /// <param name="tokenType">The token type.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="refreshToken">The refresh token.</param>
        /// <param name="expiresAt">The expires at.</param>
        public void SetInitialState(string tokenType, string accessToken, string refreshToken, string expiresAt)
        {
            _tokenType = tokenType;
            _token = accessToken;
            _refreshToken = refreshToken;
            if (DateTime.TryParse(expiresAt, out var dateTime))
            {
                _expires = dateTime.ToUniversalTime();
            }
        }
    }
}
