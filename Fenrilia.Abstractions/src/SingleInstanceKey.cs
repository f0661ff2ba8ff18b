using System.Security.Cryptography;
using System.Text;

namespace Fenrilia.Abstractions;

/// <summary>A short stable token per install, safe in a file name and a notification name.</summary>
public static class SingleInstanceKey
{
    public static string Derive(string processPath)
    {
        // The path is lowercased first, so paths differing only in case give the same key.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(processPath.ToLowerInvariant()));
        // Sixteen hex characters come from the first 8 bytes of the hash.
        return Convert.ToHexStringLower(hash)[..16];
    }
}
