/*
 * Computes an HMAC-SHA256 of the user's UPN, keyed with the configured secret key, and returns it
 * as lowercase hex. It returns null when no key is configured.
 */
using System.Security.Cryptography;
using System.Text;

namespace BRAREREN.MatchPoint.Config.Core.Services.Intercom;

public class IntercomService : IIntercomService
{
    private readonly IntercomSettings intercomSettings;

    public IntercomService(IntercomSettings intercomSettings)
    {
        this.intercomSettings = intercomSettings;
    }

    public string GetHash(string upn)
    {
        if (intercomSettings == null || string.IsNullOrEmpty(intercomSettings.SecretKey))
        {
            return null;
        }

        return HmacSha256Digest(intercomSettings.SecretKey, upn);
    }

    private static string HmacSha256Digest(string key, string message)
    {
        // ASCII encoding turns any non-ASCII character into '?' before hashing.
        var asciiEncoding = new ASCIIEncoding();
        var keyByte = asciiEncoding.GetBytes(key);
        var messageBytes = asciiEncoding.GetBytes(message);
        var hmacsha256 = new HMACSHA256(keyByte);

        var hashMessage = hmacsha256.ComputeHash(messageBytes);

        // The 32-byte digest becomes 64 lowercase hex characters once the dashes are removed.
        return BitConverter.ToString(hashMessage).Replace("-", "").ToLower();
    }
}

public class IntercomSettings
{
    public string SecretKey { get; set; }
}
