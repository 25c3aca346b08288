/*
 * Seals data with AES-GCM by passing it straight to AesCipher.AesEncrypt.
 */
using System.Security.Cryptography;

namespace CipherTool;

public static class AesCEnvelope
{
    public static byte[] Seal(byte[] key, byte[] data)
    {
        return AesCipher.AesEncrypt(key, data);
    }
}
