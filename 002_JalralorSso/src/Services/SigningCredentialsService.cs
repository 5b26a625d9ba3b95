/*
 * Signs tokens with RS256 using one in-memory 2048-bit RSA key, and exposes the matching public
 * key as a one-entry JWK set from GetKeys.
 */
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Jalralor.Sso.Services;

/// <summary>
/// An RSA key made at start and kept for the life of the process.
/// </summary>
public class SigningCredentialsService : ISigningCredentialsService
{
    /// <summary>
    /// The key id is a new GUID written as 32 hex digits without hyphens, so keys from different
    /// runs never share an id.
    /// </summary>
    private readonly RsaSecurityKey _key = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };

    public SigningCredentials GetSignInCredentials() => new(_key, SecurityAlgorithms.RsaSha256);

    public object GetKeys()
    {
        // Passing false exports only the public modulus and exponent, so no private value reaches
        // the key set.
        var parameters = _key.Rsa.ExportParameters(false);
        return new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA",
                    use = "sig",
                    alg = SecurityAlgorithms.RsaSha256,
                    kid = _key.KeyId,
                    n = Base64UrlEncoder.Encode(parameters.Modulus),
                    e = Base64UrlEncoder.Encode(parameters.Exponent)
                }
            }
        };
    }
}
