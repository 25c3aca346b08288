/*
 * Encrypts and decrypts with AES-GCM using a fresh random 12-byte nonce per call and a 16-byte
 * tag. Everything is packed into one buffer laid out as nonce, ciphertext, tag, and AesDecrypt
 * reads exactly the layout AesEncrypt writes.
 */
using System.Security.Cryptography;

namespace CipherTool;

public static class AesCipher
{
    public static byte[] AesEncrypt(byte[] key, byte[] data)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        if (data == null)
            throw new ArgumentNullException(nameof(data));

        const int TagLength = 16;
        const int NonceLength = 12;

        byte[] nonce = new byte[NonceLength];
        RandomNumberGenerator.Fill(nonce);

        var tag = new byte[TagLength];
        var encryptedData = new byte[data.Length];

        using (var aesGcm = new AesGcm(key, TagLength))
            aesGcm.Encrypt(nonce, data, encryptedData, tag);

        // The result is always 28 bytes longer than the input; a 5-byte plaintext gives 12 + 5 +
        // 16 = 33 bytes.
        byte[] result = new byte[nonce.Length + encryptedData.Length + tag.Length];

        nonce.AsSpan().CopyTo(result);
        encryptedData.AsSpan().CopyTo(result.AsSpan(nonce.Length));
        tag.AsSpan().CopyTo(result.AsSpan(nonce.Length + encryptedData.Length));

        return result;
    }

    public static byte[] AesDecrypt(byte[] key, byte[] data)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        if (data == null)
            throw new ArgumentNullException(nameof(data));

        const int TagLength = 16;
        const int NonceLength = 12;

        // Anything under 28 bytes cannot hold both nonce and tag; exactly 28 bytes means an empty
        // plaintext.
        if (data.Length < NonceLength + TagLength)
            throw new InvalidOperationException("Encrypted payload is too short for AES-GCM layout.");

        byte[] nonce = data[..NonceLength];
        byte[] tag = data[^TagLength..];
        var encryptedData = data.AsSpan(NonceLength, data.Length - NonceLength - TagLength);
        var decryptedData = new byte[encryptedData.Length];

        // Decrypt throws if the tag does not verify, so tampered or wrong-key input never returns
        // plaintext.
        using (var aesGcm = new AesGcm(key, TagLength))
            aesGcm.Decrypt(nonce, encryptedData, tag, decryptedData);

        return decryptedData;
    }
}
