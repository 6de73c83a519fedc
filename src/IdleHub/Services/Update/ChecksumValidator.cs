/*
 * Checks a computed SHA-256 digest against expected hex text in either letter case, comparing in
 * constant time.
 */
using System;

namespace IdleHub.Services.Update;

public static class ChecksumValidator
{
    /// <summary>True when <paramref name="expectedSha256Hex"/> is a well-formed SHA-256 hex string equal to the hash.</summary>
    public static bool Matches(byte[] actualHash, string expectedSha256Hex)
    {
        // Trimming lets surrounding whitespace pass; 64 hex characters decode to exactly 32 bytes,
        // so FixedTimeEquals gets two arrays of equal length.
        if (actualHash.Length != 32 || expectedSha256Hex is null || expectedSha256Hex.Trim().Length != 64)
        {
            return false;
        }

        byte[] expected;
        try
        {
            expected = Convert.FromHexString(expectedSha256Hex.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actualHash, expected);
    }
}
