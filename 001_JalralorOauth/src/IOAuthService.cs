using System.Threading.Tasks;
namespace Jalralor.Oauth
{
    /// <summary>
    /// Interface IOAuthService
    /// </summary>
    public interface IOAuthService
    {
        /// <summary>
        /// Gets the access token asynchronous.
        /// </summary>
        /// <returns>Task&lt;ValueTuple&lt;System.String, System.String&gt;&gt;.</returns>
        Task<(string tokenType, string token)> GetAccessToken();

        /// <summary>
        /// Sets the initial state.
        /// </summary>
        /// <param name="tokenType">Type of the token.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="refreshToken">The refresh token.</param>
        /// <param name="expiresAt">The expires at.</param>
        void SetInitialState(string tokenType, string accessToken, string refreshToken, string expiresAt);
    }
}
