// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), for machines without
// it. IT PROTECTS NOTHING: the secret is stored in the clear behind a digest of the entropy, so
// anyone who can read the file can read the secret. It only keeps the calling contract: Unprotect
// gives the bytes back when given the same entropy, and refuses other entropy with a
// CryptographicException. Use the real package on Windows.

namespace System.Security.Cryptography;

/// <summary>Whose key DPAPI would use; the stand-in keeps the value but has no keys.</summary>
public enum DataProtectionScope
{
    CurrentUser
}

/// <summary>The two DPAPI calls, without any protection (see the comment at the top).</summary>
public static class ProtectedData
{
    private const int DigestLength = 32;

    /// <summary>Returns the digest of <paramref name="optionalEntropy"/> and the scope, then <paramref name="userData"/> in the clear.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        return [.. Digest(optionalEntropy, scope), .. userData];
    }

    /// <summary>Gives back what <see cref="Protect"/> was given, if the entropy and scope are the same.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < DigestLength ||
            !CryptographicOperations.FixedTimeEquals(encryptedData.AsSpan(0, DigestLength), Digest(optionalEntropy, scope)))
            throw new CryptographicException("The data was not protected with this entropy.");
        return encryptedData[DigestLength..];
    }

    private static byte[] Digest(byte[]? entropy, DataProtectionScope scope) =>
        SHA256.HashData([(byte)scope, .. entropy ?? []]);
}
