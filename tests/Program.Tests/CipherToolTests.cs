/*
 * Checks the cipher helpers against .NET's own primitives and against each other: AES sealing, SHA
 * hashes, random bytes, Triple DES in both implementations, the 8-byte MAC and two RSA key
 * classes. The static fields (a generated 1024-bit key, 20 bytes of sample data, a 16-byte ZMK and
 * two fixed primes) are shared, so every test reuses the same key pair. DotNetTripleDes and
 * ModulusOf use only System.Security.Cryptography, which gives each test a result that does not
 * depend on the code under test.
 */
using System.Security.Cryptography;
using System.Text;
using CipherTool;
using CommonLib.Support;

namespace Program.Tests;

public class CipherToolTests
{
    /// <summary>
    /// Created once when the test class is first used, with a modulus length of 128 bytes; the key
    /// tests below read it as 1024 bits with exponent 65537.
    /// </summary>
    private static readonly RsaKey Key = new(128);

    /// <summary>
    /// Twenty bytes, which is not a multiple of the 8-byte DES block; the DES tests slice it to 16,
    /// 13, 8 or 7 bytes to get the case they need.
    /// </summary>
    private static readonly byte[] Data = Convert.FromHexString("1122334455667788990011223344556677889900");

    /// <summary>
    /// A 16-byte Triple DES key used for the legacy DES paths, the MAC and the key exports under
    /// ZMK.
    /// </summary>
    private static readonly byte[] Zmk = Convert.FromHexString("0123456789ABCDEFFEDCBA9876543210");

    /// <summary>
    /// 65537 in big-endian bytes, the form the legacy RSAKey class takes its exponent in.
    /// </summary>
    private static readonly byte[] Exponent = { 0x01, 0x00, 0x01 };

    // Fixed 512-bit primes, both 3 mod 4, whose dP, dQ and qInv are all 64 bytes long.
    private static readonly byte[] P = Convert.FromHexString("C3" + string.Concat(Enumerable.Repeat("5A", 61)) + "5CE7");

    /// <summary>
    /// The leading bytes C3 and E7 make the product of P and Q a full 128-byte modulus; the ZMK
    /// export test swaps Q's last two bytes to get a second key.
    /// </summary>
    private static readonly byte[] Q = Convert.FromHexString("E7" + string.Concat(Enumerable.Repeat("A5", 61)) + "AD9F");

    /// <summary>
    /// Reference Triple DES encryption for comparison with DesCipher.
    /// </summary>
    private static byte[] DotNetTripleDes(byte[] key, CipherMode mode, byte[] data)
    {
        using var tdes = TripleDES.Create();
        // A 16-byte key is extended to 24 bytes by repeating its first 8 bytes (K1 K2 K1), so both
        // key lengths reach .NET as three-key form.
        tdes.Key = key.Length == 16 ? [.. key, .. key[..8]] : key;
        // CBC uses an all-zero IV and neither mode pads, so the input must be a whole number of
        // 8-byte blocks.
        return mode == CipherMode.ECB
            ? tdes.EncryptEcb(data, PaddingMode.None)
            : tdes.EncryptCbc(data, new byte[8], PaddingMode.None);
    }

    /// <summary>
    /// Reads a PKCS#1 RSAPublicKey DER (modulus and exponent with no algorithm wrapper) and returns
    /// the big-endian modulus, for APIs that take only a modulus.
    /// </summary>
    private static byte[] ModulusOf(byte[] der)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(der, out _);
        return rsa.ExportParameters(false).Modulus!;
    }

    [Fact]
    public void AesSeal_IsNonceCipherTag_AndDecryptsBack()
    {
        var key = RandomBytes.GetRandom(32);

        var sealedData = AesCEnvelope.Seal(key, Data);

        // The layout is a 12-byte nonce, ciphertext as long as the input and a 16-byte tag: 12 +
        // 20 + 16 = 48 bytes.
        Assert.Equal(12 + Data.Length + 16, sealedData.Length);
        // AesDecrypt has to read what AesCEnvelope.Seal writes, so the two classes must keep one
        // format.
        Assert.Equal(Data, AesCipher.AesDecrypt(key, sealedData));
    }

    [Fact]
    public void AesDecrypt_RejectsShortPayloadAndAlteredByte()
    {
        var key = RandomBytes.GetRandom(32);
        var sealedData = AesCipher.AesEncrypt(key, Data);
        // Index 15 lies inside the ciphertext (bytes 12 to 31), so only the tag check can catch
        // the change.
        sealedData[15] ^= 0x01;

        // 27 bytes is one short of nonce plus tag (28), so the length check fails and throws
        // InvalidOperationException, not a cryptographic error.
        Assert.Throws<InvalidOperationException>(() => AesCipher.AesDecrypt(key, new byte[27]));
        Assert.ThrowsAny<CryptographicException>(() => AesCipher.AesDecrypt(key, sealedData));
    }

    [Fact]
    public void Hashes_GiveKnownAnswersForAbc()
    {
        var abc = Encoding.ASCII.GetBytes("abc");

        // Known answers for "abc", compared as lower-case hex.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Convert.ToHexString(Hashes.GetSha1(abc)).ToLowerInvariant());
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Convert.ToHexString(Hashes.GetSha256(abc)).ToLowerInvariant());
    }

    [Fact]
    public void GetRandom_GivesRequestedLength_AndRejectsNegative()
    {
        Assert.Equal(24, RandomBytes.GetRandom(24).Length);
        // A negative length is refused instead of returning an empty array.
        Assert.Throws<ArgumentOutOfRangeException>(() => RandomBytes.GetRandom(-1));
    }

    [Theory]
    [InlineData("0123456789ABCDEFFEDCBA9876543210", CipherMode.ECB)]
    [InlineData("0123456789ABCDEFFEDCBA987654321089ABCDEF01234567", CipherMode.ECB)]
    [InlineData("0123456789ABCDEFFEDCBA9876543210", CipherMode.CBC)]
    public void Encrypt3Des_EqualsDotNetTripleDes(string keyHex, CipherMode mode)
    {
        var key = Convert.FromHexString(keyHex);
        // Two full blocks, because the reference helper does not pad.
        var data = Data[..16];

        // Covers 16- and 24-byte keys in ECB and the 16-byte key in CBC. Matching the zero-IV
        // reference in CBC also fixes DesCipher's IV to zeros.
        var encrypted = DesCipher.Encrypt_3DES(data, key, mode, PaddingMode.None);

        Assert.Equal(DotNetTripleDes(key, mode, data), encrypted);
    }

    [Theory]
    [InlineData(8, CipherMode.CBC, PaddingMode.None, 16)]
    [InlineData(16, CipherMode.CBC, PaddingMode.PKCS7, 13)]
    [InlineData(24, CipherMode.ECB, PaddingMode.PKCS7, 16)]
    [InlineData(16, CipherMode.CBC, PaddingMode.ANSIX923, 13)]
    public void Encrypt3Des_RoundTrips(int keyLength, CipherMode mode, PaddingMode padding, int dataLength)
    {
        // Prefixes of one 24-byte key give 8-, 16- and 24-byte keys, so every accepted length is
        // tried.
        var key = Convert.FromHexString("0123456789ABCDEFFEDCBA987654321089ABCDEF01234567")[..keyLength];
        // PKCS7 and ANSIX923 pad the 13 bytes to 16 and strip the padding on decryption; with
        // None, the 16 bytes are already whole blocks.
        var data = Data[..dataLength];

        var encrypted = DesCipher.Encrypt_3DES(data, key, mode, padding);

        Assert.Equal(data, DesCipher.Decrypt_3DES(encrypted, key, mode, padding));
    }

    [Fact]
    public void Encrypt3Des_RejectsKeyOfOtherLength()
    {
        // 10 bytes is none of 8, 16 or 24, so both directions throw ArgumentException.
        var key = new byte[10];

        Assert.Throws<ArgumentException>(() => DesCipher.Encrypt_3DES(Data[..8], key, CipherMode.ECB, PaddingMode.None));
        Assert.Throws<ArgumentException>(() => DesCipher.Decrypt_3DES(Data[..8], key, CipherMode.ECB, PaddingMode.None));
    }

    [Theory]
    [InlineData(CipherMode.ECB)]
    [InlineData(CipherMode.CBC)]
    public void Encrypt3DesLegacy_EqualsDotNetTripleDes_AndDecryptsBack(CipherMode mode)
    {
        var data = Data[..16];

        // The legacy path must give the same ciphertext as .NET in both modes and must decrypt its
        // own output.
        var encrypted = DesCipher.Encrypt_3DES_Legacy(data, Zmk, mode, PaddingMode.None);

        Assert.Equal(DotNetTripleDes(Zmk, mode, data), encrypted);
        Assert.Equal(data, DesCipher.Decrypt_3DES_Legacy(encrypted, Zmk, mode, PaddingMode.None));
    }

    [Fact]
    public void Encrypt3DesLegacy_RejectsPkcs7AndPartialBlocks()
    {
        // PKCS7 is refused in both directions with NotSupportedException. With no padding, 7 bytes
        // and an empty input are ArgumentExceptions, so the input must be a non-empty multiple of
        // 8.
        Assert.Throws<NotSupportedException>(() => DesCipher.Encrypt_3DES_Legacy(Data[..16], Zmk, CipherMode.ECB, PaddingMode.PKCS7));
        Assert.Throws<NotSupportedException>(() => DesCipher.Decrypt_3DES_Legacy(Data[..16], Zmk, CipherMode.ECB, PaddingMode.PKCS7));
        Assert.Throws<ArgumentException>(() => DesCipher.Encrypt_3DES_Legacy(Data[..7], Zmk, CipherMode.ECB, PaddingMode.None));
        Assert.Throws<ArgumentException>(() => DesCipher.Encrypt_3DES_Legacy(Array.Empty<byte>(), Zmk, CipherMode.ECB, PaddingMode.None));
    }

    [Fact]
    public void RetailMac_DotNetAndBouncyCastleAgree()
    {
        var data = Data[..16];

        // For this 16-byte input the result is a single 8-byte block, and the legacy
        // implementation must produce the same bytes.
        var mac = DesCipher.Encrypt3DES18(data, Zmk);

        Assert.Equal(8, mac.Length);
        Assert.Equal(mac, DesCipher.Encrypt3DES18_Legacy(data, Zmk));
    }

    [Fact]
    public void RetailMac_RejectsKeyThatIsNot16Bytes()
    {
        // Both MAC implementations need a 16-byte key, so half of the ZMK is refused.
        Assert.Throws<ArgumentException>(() => DesCipher.Encrypt3DES18(Data[..8], Zmk[..8]));
        Assert.Throws<ArgumentException>(() => DesCipher.Encrypt3DES18_Legacy(Data[..8], Zmk[..8]));
    }

    [Fact]
    public void RsaKey_PublicDer_IsReadByDotNet_AndImportsBack()
    {
        // The exported DER has to parse with .NET's PKCS#1 importer as well as with RsaKey's own
        // importer.
        var der = Key.ExportPublicKeyToDer();
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(der, out _);
        var imported = new RsaKey();
        imported.ImportPublicKeyFromDer(der);
        var fromModulus = new RsaKey();
        // ImportPublicKey takes a raw big-endian modulus and a numeric exponent, here 3 instead of
        // the key's 65537.
        fromModulus.ImportPublicKey(rsa.ExportParameters(false).Modulus!, 3);

        // A 128-byte modulus is 1024 bits, and the exponent bytes 01 00 01 are 65537.
        Assert.Equal(1024, rsa.KeySize);
        Assert.Equal(Exponent, rsa.ExportParameters(false).Exponent);
        Assert.Equal(1024, imported.KeySizeInBits);
        Assert.Equal(128, imported.ModulusLengthInBytes);
        Assert.Equal(65537, imported.PublicExponent);
        Assert.Equal(128, fromModulus.ModulusLengthInBytes);
        Assert.Equal(3, fromModulus.PublicExponent);
    }

    [Fact]
    public void RsaKey_RejectsBadSizeExponentAndDer()
    {
        // Modulus lengths of 127 and 513 bytes are refused, while 128 is accepted elsewhere; the
        // exponents 4 (even) and 1 are refused too.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RsaKey(127));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RsaKey(513));
        Assert.Throws<ArgumentException>(() => new RsaKey(128, 4));
        Assert.Throws<ArgumentException>(() => new RsaKey(128, 1));
        // A short DER blob that is not a valid public key must be refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new RsaKey().ImportPublicKeyFromDer(Convert.FromHexString("3003020105")));
    }

    [Theory]
    [InlineData(RsaPadding.Pkcs1)]
    [InlineData(RsaPadding.OaepSha1)]
    [InlineData(RsaPadding.OaepSha256)]
    [InlineData(RsaPadding.None)]
    public void RsaKey_PrivateEncrypt_PublicDecrypt_RoundTrips(RsaPadding padding)
    {
        var encrypted = Key.EncryptWithPrivateKey(Data, padding);

        // For every padding tried, the output is as long as the modulus, 128 bytes, although the
        // input is 20 bytes.
        Assert.Equal(128, encrypted.Length);
        Assert.Equal(Data, Key.DecryptWithPublicKey(encrypted, padding));
    }

    [Fact]
    public void RsaKey_WithoutKey_Throws()
    {
        // A default-constructed RsaKey holds no key, so both operations throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new RsaKey().EncryptWithPrivateKey(Data));
        Assert.Throws<InvalidOperationException>(() => new RsaKey().DecryptWithPublicKey(Data));
    }

    [Fact]
    public void RecoverWithPublicKey_GivesBackIssuerCertificate()
    {
        // Only the modulus is taken from the CRT export, because recovery is a static call that
        // needs just modulus and exponent.
        var modulus = Key.ExportPrivateKeyCrt().Modulus;
        var block = new byte[128];
        // Header bytes in the layout ParseCertificate expects for an issuer block, then zero fill,
        // with 0xBC as the last byte so the trailer check passes.
        Convert.FromHexString("6A02123456FF1230000001010180030000").CopyTo(block, 0);
        block[^1] = 0xBC;

        // Raw private encryption followed by public recovery must return the 128-byte block
        // unchanged.
        var recovered = RsaKey.RecoverWithPublicKey(Key.EncryptWithPrivateKey(block, RsaPadding.None), modulus, 65537);
        var certificate = Functions.ParseCertificate<IssCertificate>(recovered);

        Assert.Equal(block, recovered);
        // Bytes 2 to 5 of the block become the issuer identifier.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0xFF }, certificate.IssuerIdentifier);
    }

    [Fact]
    public void RecoverWithPublicKey_LeftPadsShortResult_AndRejectsWrongLength()
    {
        var modulus = Key.ExportPrivateKeyCrt().Modulus;
        var block = new byte[128];
        // The 108 leading zero bytes make the recovered number much shorter than 128 bytes in
        // minimal form, so recovery must left-pad it back to 128.
        Data.CopyTo(block, 108);

        // The exponent is accepted as a uint as well as an int.
        var recovered = RsaKey.RecoverWithPublicKey(Key.EncryptWithPrivateKey(block, RsaPadding.None), modulus, 65537u);

        Assert.Equal(block, recovered);
        // Input must be exactly the modulus length; 127 bytes is refused.
        Assert.Throws<ArgumentException>(() => RsaKey.RecoverWithPublicKey(new byte[127], modulus, 65537));
    }

    [Fact]
    public void RsaKey_ReimportedPrivateComponents_EncryptWhatOriginalDecrypts()
    {
        // The CRT export is imported again in two ways: from p, q, dP, dQ and qInv, and from d, n
        // and e.
        var crt = Key.ExportPrivateKeyCrt();
        var fromCrt = new RsaKey();
        fromCrt.ImportKeyFromCrtComponents(crt.P, crt.Q, crt.DP, crt.DQ, crt.QInv, crt.PublicExponent);
        var fromDen = new RsaKey();
        fromDen.ImportKeyFromDenComponents(crt.PrivateExponent, crt.Modulus, crt.PublicExponent);

        // Each rebuilt key signs and the original key recovers the data, so both rebuilt the same
        // private key; equal ToString output is checked as well.
        Assert.Equal(Data, Key.DecryptWithPublicKey(fromCrt.EncryptWithPrivateKey(Data)));
        Assert.Equal(Data, Key.DecryptWithPublicKey(fromDen.EncryptWithPrivateKey(Data)));
        Assert.Equal(Key.ToString(), fromCrt.ToString());
        Assert.Equal(Key.ToString(), fromDen.ToString());
    }

    [Fact]
    public void OldRsaKey_PublicDer_AndRawPrivateEncryption()
    {
        // The legacy RSAKey takes a length in bytes and the exponent as big-endian bytes.
        var key = new RSAKey(128, Exponent);
        var der = key.ExportPublicKeyToDER();
        var imported = RSAKey.ImportPublicKeyFromDER(der);

        Assert.Equal(128, key.GetKeySizeInBytes());
        // CreateDer, given the modulus and exponent, must rebuild the exported DER byte for byte.
        Assert.Equal(der, RSAKey.CreateDer(ModulusOf(der), Exponent));
        Assert.Equal(Data, imported.DecryptWithPublicKey(key.EncryptWithPrivateKey(Data)));
        // 63 bytes is below the smallest size RSAKey accepts.
        Assert.Throws<ArgumentException>(() => new RSAKey(63, Exponent));
    }

    [Theory]
    [InlineData("AD9F")]
    [InlineData("AC9F")] // qInv has a leading zero byte
    public void OldRsaKey_PrivateComponentsUnderZmk_RoundTrip(string qTail)
    {
        // Replaces the last two bytes of Q with the case's tail; "AD9F" leaves Q unchanged.
        var key = RSAKey.ReconstructFromPQE(P, [.. Q[..^2], .. Convert.FromHexString(qTail)], Exponent);

        var encrypted = key.ExportPrivateKeyComponentsToZMK(Zmk);
        var imported = RSAKey.ImportPrivateKeyComponentsFromZMK(encrypted, Zmk, Exponent);

        // Five 64-byte CRT components each take 72 bytes after padding: 5 × 72 = 360.
        Assert.Equal(5 * 72, encrypted.Length);
        Assert.Equal(Data, key.DecryptWithPublicKey(imported.EncryptWithPrivateKey(Data)));
        // A 16-byte fragment cannot hold the five components, and the import throws exactly
        // Exception.
        Assert.Throws<Exception>(() => RSAKey.ImportPrivateKeyComponentsFromZMK(encrypted[..16], Zmk, Exponent));
    }

    [Fact]
    public void OldRsaKey_PrivateExponentUnderZmk_RebuildsKeyFromDen()
    {
        var key = RSAKey.ReconstructFromPQE(P, Q, Exponent);

        // Decrypting without padding shows the raw layout: d, then 0x80, then zero bytes.
        var padded = DesCipher.Decrypt_3DES(key.ExportPrivateExponentToZMK(Zmk), Zmk, CipherMode.ECB, PaddingMode.None);
        // Every byte after the marker is zero, so the last 0x80 is the marker even if d itself
        // contains 0x80.
        var d = padded[..Array.LastIndexOf(padded, (byte)0x80)];
        var rebuilt = RSAKey.ReconstructFromDEN(d, ModulusOf(key.ExportPublicKeyToDER()), Exponent);

        // Because d cannot be longer than the 128-byte modulus, 136 bytes means a 128-byte d plus
        // one full 8-byte padding block.
        Assert.Equal(136, padded.Length);
        Assert.Equal(Data, key.DecryptWithPublicKey(rebuilt.EncryptWithPrivateKey(Data)));
    }

    [Fact]
    public void DenFactoring_FindsFactorsWhenTheySplitAtTheLastSquaring()
    {
        // With p = q = 3 (mod 4) and d = e^-1 mod lcm(p-1, q-1), d*e-1 holds a single factor 2.
        var p1 = new Org.BouncyCastle.Math.BigInteger(1, P).Subtract(Org.BouncyCastle.Math.BigInteger.One);
        var q1 = new Org.BouncyCastle.Math.BigInteger(1, Q).Subtract(Org.BouncyCastle.Math.BigInteger.One);
        // Takes the inverse modulo lcm(p−1, q−1) = (p−1)(q−1)/gcd(p−1, q−1) instead of modulo
        // (p−1)(q−1); this is still a working private exponent.
        var d = Org.BouncyCastle.Math.BigInteger.ValueOf(65537).ModInverse(p1.Multiply(q1).Divide(p1.Gcd(q1))).ToByteArrayUnsigned();
        var key = RSAKey.ReconstructFromPQE(P, Q, Exponent);
        var modulus = ModulusOf(key.ExportPublicKeyToDER());
        var rsaKey = new RsaKey();
        // Both key classes must find p and q from this d. Each rebuilt key signs raw data, and the
        // key built from P and Q checks the result.
        rsaKey.ImportKeyFromDenComponents(d, modulus, 65537);

        Assert.Equal(Data, key.DecryptWithPublicKey(RSAKey.ReconstructFromDEN(d, modulus, Exponent).EncryptWithPrivateKey(Data)));
        Assert.Equal(Data, key.DecryptWithPublicKey(rsaKey.EncryptWithPrivateKey(Data, RsaPadding.None)));
    }
}
