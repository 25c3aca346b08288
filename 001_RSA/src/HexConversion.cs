/*
 * Converts between hex strings and byte arrays. Parsing accepts either letter case and ignores
 * spaces, while formatting always writes two uppercase digits per byte.
 */
using System.Globalization;
using System.Text;

namespace CipherTool;

internal static class HexConversion
{
	public static byte[]? HexStringToByteArray(string? hexString)
	{
		if (hexString == null)
		{
			return null;
		}

		// Spaces anywhere are removed, so "0a 1B" becomes "0a1B" and parses to 0x0A, 0x1B.
		var s = hexString.Trim().Replace(" ", "");

		if (s.Length == 0)
		{
			return [];
		}

		if (s.Length % 2 != 0)
		{
			throw new ArgumentOutOfRangeException(nameof(hexString), hexString, "hexString must contain an even number of characters.");
		}

		var bytes = new byte[s.Length / 2];

		for (int i = 0; i < s.Length; i += 2)
		{
			bytes[i / 2] = byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber);
		}

		return bytes;
	}

	/// <summary>
	/// A null array yields an empty string here, whereas the three-argument overload throws.
	/// </summary>
	public static string ByteArrayToHexString(byte[] bytes)
	{
		return bytes == null
			? string.Empty
			: ByteArrayToHexString(bytes, 0, bytes.Length);
	}

	public static string ByteArrayToHexString(byte[]? hex, int offset, int len)
	{
		if (hex == null)
		{
			throw new ArgumentNullException(nameof(hex));
		}

		// offset and len must describe a range inside the array; a len of zero returns an empty
		// string.
		if (offset < 0 || len < 0 || offset + len > hex.Length)
		{
			throw new ArgumentOutOfRangeException(nameof(offset), "Position is out of range");
		}

		var b = new StringBuilder(len * 2);
		for (int i = 0; i < len; i++)
		{
			b.Append(hex[offset + i].ToString("X2", CultureInfo.InvariantCulture));
		}

		return b.ToString();
	}
}
