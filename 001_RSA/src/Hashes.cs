/*
 * Computes SHA-1 and SHA-256 digests of byte arrays, rejecting null input with
 * ArgumentNullException before hashing.
 */
using System.Security.Cryptography;

namespace CipherTool;

public static class Hashes
{
	public static byte[] GetSha1(byte[] input)
	{
		ArgumentNullException.ThrowIfNull(input);
		return SHA1.HashData(input);
	}

	public static byte[] GetSha256(byte[] input)
	{
		ArgumentNullException.ThrowIfNull(input);
		return SHA256.HashData(input);
	}
}
