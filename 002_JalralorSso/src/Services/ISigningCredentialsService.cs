using Microsoft.IdentityModel.Tokens;

namespace Jalralor.Sso.Services;

/// <summary>
/// The key that signs the tokens of connect/token, and its public part for connect/jwks.
/// </summary>
public interface ISigningCredentialsService
{
    SigningCredentials GetSignInCredentials();

    /// <summary>The public keys as a JWKS document ({"keys":[...]}).</summary>
    object GetKeys();
}
