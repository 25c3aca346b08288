/*
 * Runs three independent demos: signing and recovering an EMV issuer certificate with an RSA CA
 * key, printing the items of a parsed TLV string, and hashing selected licence fields read from
 * JSON.
 */
using System.Text.Json;
using CipherTool;
using CommonLib.Support;
using LicensingCore.Crypto;
using LicensingCore.Models;

// 1. An EMV issuer certificate signed by a CA key, recovered from the CA modulus and exponent alone.
var caKey = new RsaKey(128);
var issuerKey = new RsaKey(128).ExportPrivateKeyCrt();
var ca = caKey.ExportPrivateKeyCrt();

var fields = Functions.HexStringToByteArray("02 412345FF 1230 000001 01 01 80 03");
// Truncating the issuer modulus to the CA modulus length minus 36 makes the block exactly
// CA-modulus sized: 1 leading byte + 14 field bytes + (N − 36) + 20 SHA-1 bytes + 1 trailing byte
// = N.
byte[] body = [.. fields, .. issuerKey.Modulus[..(ca.Modulus.Length - 36)]];
byte[] block = [0x6A, .. body, .. Hashes.GetSha1(body), 0xBC];

// No padding is applied, so the block must already fill the modulus, which the length chosen above
// ensures.
var recovered = RsaKey.RecoverWithPublicKey(caKey.EncryptWithPrivateKey(block, RsaPadding.None), ca.Modulus, ca.PublicExponent);
var certificate = Functions.ParseCertificate<IssCertificate>(recovered);
Console.WriteLine($"Issuer identifier: {Functions.ByteArrayToHexString(certificate.IssuerIdentifier)}, key length: {certificate.IssuerPublicKeyLength} bytes");

// 2. An EMV FCI template.
foreach (var item in TLVParser.Parse(Functions.HexStringToByteArray("6F17840E315041592E5359532E4444463031A5055F2D02656E")))
{
    Console.WriteLine($"Tag {Functions.ByteArrayToHexString(item.Tag)}, length {item.Length}, value {Functions.ByteArrayToHexString(item.Value)}");
}

// 3. The binding hash of an offline licence.
const string json = """
    {
      "datetime_start_utc": "2026-01-01T00:00:00Z", "client_id": "CLIENT-01", "product_code": "EMVGEN",
      "lic_kind": "local", "hasp_id": "1234567890", "max_instances": 2,
      "params": { "cards": "1000", "keys": "rsa" }, "Enc_16b": "00112233445566778899AABBCCDDEEFF"
    }
    """;

var license = JsonSerializer.Deserialize<LicensePlaintextV2>(json)!;
// Only these six values feed the hash, so datetime_start_utc and lic_kind do not affect it.
var hash = LicenseBindingHasher.Compute(license.hasp_id, license.product_code, license.Enc_16b, license.client_id, license.parameters, license.max_instances);
Console.WriteLine($"Licence binding hash: {hash}");
