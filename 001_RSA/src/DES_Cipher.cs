/*
 * Provides DES-family primitives: a MAC built from single-DES CBC and finished with a second key,
 * and triple DES in ECB or CBC through BouncyCastle engines. CBC always runs with an all-zero IV.
 * The non-legacy triple-DES methods expand the key and apply or strip padding themselves. The
 * legacy methods accept only None or Zeros padding and need whole 8-byte blocks.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace CipherTool;

public static class DesCipher
{
	/// <summary>
	/// Computes a MAC by running single-DES CBC with the first key half over all the data, then
	/// decrypting the last cipher block with the second half and re-encrypting it with the first.
	/// With no padding the caller must supply whole 8-byte blocks, and the result is 8 bytes.
	/// </summary>
	public static byte[] Encrypt3DES18(byte[] data, byte[] key)
	{
		if (key.Length != 16)
			throw new ArgumentException("Key must be 16 bytes (128 bits) long");

		var key1 = new byte[8];
		var key2 = new byte[8];
		Array.Copy(key, 0, key1, 0, 8);
		Array.Copy(key, 8, key2, 0, 8);

		var mac = DesEncrypt(data, key1, CipherMode.CBC, PaddingMode.None);
		var lastBlock = new byte[8];
		// Only the last CBC block depends on every input block, so it alone is carried forward.
		Array.Copy(mac, mac.Length - 8, lastBlock, 0, 8);

		var dec = DesDecrypt(lastBlock, key2, CipherMode.ECB, PaddingMode.None);
		return DesEncrypt(dec, key1, CipherMode.ECB, PaddingMode.None);
	}

	private static byte[] DesEncrypt(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		using var des = DES.Create();
		des.Key = key;
		des.Mode = c_mode;
		des.Padding = p_mode;
		des.IV = new byte[8];

		using var encryptor = des.CreateEncryptor();
		return encryptor.TransformFinalBlock(data, 0, data.Length);
	}

	private static byte[] DesDecrypt(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		using var des = DES.Create();
		des.Key = key;
		des.Mode = c_mode;
		des.Padding = p_mode;
		des.IV = new byte[8];

		using var decryptor = des.CreateDecryptor();
		return decryptor.TransformFinalBlock(data, 0, data.Length);
	}

	/// <summary>
	/// Triple-DES encryption with key parts K1, K2, K3: 24 bytes give three distinct parts, 16
	/// bytes give K1,K2,K1, and 8 bytes give K,K,K.
	/// </summary>
	public static byte[] Encrypt_3DES(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		if (key.Length != 8 && key.Length != 16 && key.Length != 24)
			throw new ArgumentException("Ключ должен быть 8, 16 или 24 байта.", nameof(key));

		var key1 = new byte[8];
		var key2 = new byte[8];
		var key3 = new byte[8];

		Array.Copy(key, 0, key1, 0, 8);
		// Math.Min keeps the copy inside the key: it copies 0 bytes for an 8-byte key and 8 bytes
		// for 16 or 24.
		Array.Copy(key, 8, key2, 0, Math.Min(8, key.Length - 8));

		if (key.Length == 16)
		{
			Array.Copy(key1, 0, key3, 0, 8);
		}
		else if (key.Length == 24)
		{
			Array.Copy(key, 16, key3, 0, 8);
		}
		else
		{
			// key.Length == 8 -> single DES emulation: (K,K,K)
			Array.Copy(key1, 0, key2, 0, 8);
			Array.Copy(key1, 0, key3, 0, 8);
		}

		// Encrypting with K1 under p_mode and then decrypting with K1 and no padding returns the
		// plaintext plus the padding p_mode adds. For example, 5 bytes with PKCS7 become those 5
		// bytes followed by three 0x03 bytes.
		var padded = DesDecrypt(DesEncrypt(data, key1, CipherMode.ECB, p_mode), key1, CipherMode.ECB, PaddingMode.None);
		return TdesCryptLegacy(padded, [.. key1, .. key2, .. key3], encrypt: true, mode: c_mode);
	}

	public static byte[] Decrypt_3DES(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		if (key.Length != 8 && key.Length != 16 && key.Length != 24)
			throw new ArgumentException("Ключ должен быть 8, 16 или 24 байта.", nameof(key));

		var key1 = new byte[8];
		var key2 = new byte[8];
		var key3 = new byte[8];

		Array.Copy(key, 0, key1, 0, 8);
		Array.Copy(key, 8, key2, 0, Math.Min(8, key.Length - 8));

		if (key.Length == 16)
		{
			Array.Copy(key1, 0, key3, 0, 8);
		}
		else if (key.Length == 24)
		{
			Array.Copy(key, 16, key3, 0, 8);
		}
		else
		{
			// key.Length == 8 -> single DES emulation: (K,K,K)
			Array.Copy(key1, 0, key2, 0, 8);
			Array.Copy(key1, 0, key3, 0, 8);
		}

		var decrypted = TdesCryptLegacy(data, [.. key1, .. key2, .. key3], encrypt: false, mode: c_mode);

		// None and Zeros are returned exactly as decrypted, so zero padding stays on the output.
		if (p_mode is PaddingMode.None or PaddingMode.Zeros)
		{
			return decrypted;
		}

		// Only PKCS7 checks every pad byte; other modes such as ANSIX923 and ISO10126 fill the
		// earlier pad bytes differently, so only the last byte's count is used.
		return UnpadPkcs7(decrypted, 8, checkPadBytes: p_mode == PaddingMode.PKCS7);
	}

	/// <summary>
	/// Strips padding from a whole-block buffer, using the final byte as the count: a 16-byte
	/// buffer ending in three 0x03 bytes yields 13 bytes.
	/// </summary>
	private static byte[] UnpadPkcs7(byte[] buf, int blockSize, bool checkPadBytes)
	{
		if (buf.Length == 0 || buf.Length % blockSize != 0)
			throw new CryptographicException("Invalid PKCS7: bad length.");

		int pad = buf[^1];
		if (pad < 1 || pad > blockSize)
			throw new CryptographicException("Invalid PKCS7: bad pad value.");

		for (int i = 1; i <= pad; i++)
			if (checkPadBytes && buf[^i] != pad)
				throw new CryptographicException("Invalid PKCS7: inconsistent pad.");

		var result = new byte[buf.Length - pad];
		Buffer.BlockCopy(buf, 0, result, 0, result.Length);
		return result;
	}

	/// <summary>
	/// Computes the same MAC as Encrypt3DES18 through BouncyCastle, which also rejects input that
	/// is empty or not a multiple of 8.
	/// </summary>
	public static byte[] Encrypt3DES18_Legacy(byte[] data, byte[] key)
	{
		if (key.Length != 16)
		{
			throw new ArgumentException(
				"Key must be 16 bytes (128 bits) long"
			);
		}

		byte[] keyFirst = new byte[8];
		byte[] keySecond = new byte[8];

		Array.Copy(key, 0, keyFirst, 0, 8);
		Array.Copy(key, 8, keySecond, 0, 8);

		byte[] encrypted_data = DesCryptLegacy(
			data,
			keyFirst,
			encrypt: true,
			mode: CipherMode.CBC
		);

		byte[] last_eight_bytes = new byte[8];
		Array.Copy(encrypted_data, encrypted_data.Length - 8, last_eight_bytes, 0, 8);

		byte[] decrypted_temp = DesCryptLegacy(
			last_eight_bytes,
			keySecond,
			encrypt: false,
			mode: CipherMode.ECB
		);

		return DesCryptLegacy(
			decrypted_temp,
			keyFirst,
			encrypt: true,
			mode: CipherMode.ECB
		);
	}

	public static byte[] Encrypt_3DES_Legacy(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		// TdesCryptLegacy adds no padding, so only these two modes are accepted; with Zeros the
		// caller must still provide full blocks.
		if (p_mode is not (PaddingMode.None or PaddingMode.Zeros))
		{
			throw new NotSupportedException(
				"Only PaddingMode.None/Zeros are supported for EMV-style 3DES."
			);
		}

		byte[] key24 = NormalizeTdesKeyLegacy(key);

		return TdesCryptLegacy(
			data,
			key24,
			encrypt: true,
			mode: c_mode
		);
	}

	public static byte[] Decrypt_3DES_Legacy(byte[] data, byte[] key, CipherMode c_mode, PaddingMode p_mode)
	{
		if (p_mode is not (PaddingMode.None or PaddingMode.Zeros))
		{
			throw new NotSupportedException(
				"Only PaddingMode.None/Zeros are supported for EMV-style 3DES."
			);
		}

		byte[] key24 = NormalizeTdesKeyLegacy(key);

		return TdesCryptLegacy(
			data,
			key24,
			encrypt: false,
			mode: c_mode
		);
	}

	/// <summary>
	/// Expands a key to 24 bytes: a 16-byte K1K2 becomes K1K2K1, an 8-byte K becomes KKK, and a
	/// 24-byte key is returned as the same array.
	/// </summary>
	private static byte[] NormalizeTdesKeyLegacy(byte[] key)
	{
		switch (key.Length)
		{
			case 24:
				return key;
			case 16:
			{
				byte[] key24 = new byte[24];
				Array.Copy(key, 0, key24, 0, 16);
				Array.Copy(key, 0, key24, 16, 8);
				return key24;
			}
			case 8:
			{
				byte[] key24 = new byte[24];
				Array.Copy(key, 0, key24, 0, 8);
				Array.Copy(key, 0, key24, 8, 8);
				Array.Copy(key, 0, key24, 16, 8);
				return key24;
			}
			default:
				throw new ArgumentException("Ключ должен быть 8, 16 или 24 байта.", nameof(key));
		}
	}

	/// <summary>
	/// Runs DES-EDE over whole blocks with no padding; CBC uses an all-zero IV, and every other
	/// mode value is processed as ECB.
	/// </summary>
	private static byte[] TdesCryptLegacy(byte[] data, byte[] key24, bool encrypt, CipherMode mode)
	{
		if (data.Length == 0 || data.Length % 8 != 0)
			throw new ArgumentException("Data length must be a positive multiple of 8.", nameof(data));

		var engine = new DesEdeEngine();
		Org.BouncyCastle.Crypto.IBlockCipher cipher =
			mode == CipherMode.CBC ? new CbcBlockCipher(engine) : engine;

		var bc = new Org.BouncyCastle.Crypto.BufferedBlockCipher(cipher);

		Org.BouncyCastle.Crypto.ICipherParameters param =
			new KeyParameter(key24);

		// IV ONLY for CBC
		if (mode == CipherMode.CBC)
			param = new ParametersWithIV(param, new byte[8]);

		bc.Init(encrypt, param);

		var output = new byte[bc.GetOutputSize(data.Length)];
		int n = bc.ProcessBytes(data, 0, data.Length, output, 0);
		n += bc.DoFinal(output, n);

		if (n == output.Length)
			return output;

		var trimmed = new byte[n];
		Array.Copy(output, trimmed, n);
		return trimmed;
	}

	private static byte[] DesCryptLegacy(
		byte[] data,
		byte[] key8,
		bool encrypt,
		CipherMode mode)
	{
		if (key8.Length != 8)
		{
			throw new ArgumentException(
				"Single-DES key must be 8 bytes.",
				nameof(key8)
			);
		}

		if (data.Length == 0 || data.Length % 8 != 0)
		{
			throw new ArgumentException(
				"Data length must be a positive multiple of 8.",
				nameof(data)
			);
		}

		// Works like TdesCryptLegacy but with a single 8-byte key, and serves both the CBC and the
		// ECB steps of Encrypt3DES18_Legacy.
		var engine = new DesEngine();
		Org.BouncyCastle.Crypto.IBlockCipher cipher =
			mode == CipherMode.CBC
				? new CbcBlockCipher(engine)
				: engine;

		// BouncyCastle cipher wrapper with NO padding
		var bc = new Org.BouncyCastle.Crypto.BufferedBlockCipher(cipher);

		// Build cipher parameters with key + IV for CBC
		Org.BouncyCastle.Crypto.ICipherParameters param =
			new KeyParameter(key8);

		if (mode == CipherMode.CBC)
		{
			param = new ParametersWithIV(param, new byte[8]);
		}

		// Init for encryption or decryption
		bc.Init(encrypt, param);

		// Process full input (no padding)
		var output = new byte[bc.GetOutputSize(data.Length)];
		int bytes = bc.ProcessBytes(data, 0, data.Length, output, 0);
		bytes += bc.DoFinal(output, bytes);

		// Return exactly what DES produced
		if (bytes == output.Length)
			return output;

		var trimmed = new byte[bytes];
		Array.Copy(output, trimmed, bytes);
		return trimmed;
	}
}
