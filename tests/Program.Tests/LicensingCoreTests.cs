/*
 * Fixes the exact text behind each licensing hash by building it by hand and comparing SHA-256 hex
 * digests. It also checks argument validation, the client time window, HASP key-ID discovery from
 * XML and the JSON wire names of the license plaintext. Sha256Hex is the shared reference:
 * lower-case hex of SHA-256 over the UTF-8 line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LicensingCore.Crypto;
using LicensingCore.Hasp;
using LicensingCore.Models;

namespace Program.Tests;

public class LicensingCoreTests
{
    /// <summary>
    /// The keys are out of order and one value is padded, which shows that parameters are sorted by
    /// key and their values trimmed into "a=1;b=2".
    /// </summary>
    private static readonly Dictionary<string, string> Params = new() { ["b"] = " 2 ", ["a"] = "1" };

    private static string Sha256Hex(string line)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line))).ToLowerInvariant();
    }

    [Fact]
    public void BindingHash_IsSha256OfCanonicalLine()
    {
        var hash = LicenseBindingHasher.Compute(" H1 ", "PROD", "ABCDEF", "client", Params, 3);

        // The first value is trimmed, the product code keeps its case, the third value is
        // lowercased, and the count 3 adds a final max_instances field.
        Assert.Equal(Sha256Hex("H1|PROD|abcdef|client|a=1;b=2|max_instances=3"), hash);
    }

    [Fact]
    public void BindingHash_WithoutParamsOrMaxInstances_EndsWithEmptyParams()
    {
        var hash = LicenseBindingHasher.Compute("H1", "PROD", "abcdef", "client", new Dictionary<string, string>());

        // With no parameters and no count, the line ends in an empty parameter field.
        Assert.Equal(Sha256Hex("H1|PROD|abcdef|client|"), hash);
    }

    [Fact]
    public void BindingHash_RejectsMissingValues()
    {
        // Blank or empty text in any of the four strings is an ArgumentException; null parameters
        // give an ArgumentNullException and a count of 0 is out of range.
        Assert.Throws<ArgumentException>(() => LicenseBindingHasher.Compute(" ", "P", "d", "c", Params));
        Assert.Throws<ArgumentException>(() => LicenseBindingHasher.Compute("h", "", "d", "c", Params));
        Assert.Throws<ArgumentException>(() => LicenseBindingHasher.Compute("h", "P", " ", "c", Params));
        Assert.Throws<ArgumentException>(() => LicenseBindingHasher.Compute("h", "P", "d", "", Params));
        Assert.Throws<ArgumentNullException>(() => LicenseBindingHasher.Compute("h", "P", "d", "c", null!));
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseBindingHasher.Compute("h", "P", "d", "c", Params, 0));
    }

    [Fact]
    public void RemoveProof_HashesUtcLine_AndChecksWindow()
    {
        var clientTime = new DateTimeOffset(2026, 1, 2, 6, 4, 5, TimeSpan.FromHours(3));
        var window = TimeSpan.FromMinutes(5);

        // The product code is trimmed, and the time is converted to UTC with seven fractional
        // digits and Z: 06:04:05 at +03:00 becomes 03:04:05Z.
        var hash = ProductRemoveProofHasher.Compute(" PROD ", clientTime, "code", "token");

        Assert.Equal(Sha256Hex("PROD|2026-01-02T03:04:05.0000000Z|code|token"), hash);
        // The window is inclusive: a gap of exactly 5 minutes passes in either direction, and 6
        // minutes fails.
        Assert.True(ProductRemoveProofHasher.IsClientUtcWithinWindow(clientTime, clientTime.AddMinutes(5), window));
        Assert.True(ProductRemoveProofHasher.IsClientUtcWithinWindow(clientTime, clientTime.AddMinutes(-5), window));
        Assert.False(ProductRemoveProofHasher.IsClientUtcWithinWindow(clientTime, clientTime.AddMinutes(6), window));
        Assert.False(ProductRemoveProofHasher.IsClientUtcWithinWindow(clientTime, clientTime.AddMinutes(-6), window));
    }

    [Fact]
    public void RemoveProof_RejectsMissingValues()
    {
        var now = DateTimeOffset.UnixEpoch;

        Assert.Throws<ArgumentException>(() => ProductRemoveProofHasher.Compute(" ", now, "code", "token"));
        Assert.Throws<ArgumentException>(() => ProductRemoveProofHasher.Compute("P", now, "", "token"));
        Assert.Throws<ArgumentException>(() => ProductRemoveProofHasher.Compute("P", now, "code", " "));
    }

    [Fact]
    public void IntegrityHash_IsSha256OfVersionedLine()
    {
        var end = new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var issued = new DateTimeOffset(2026, 12, 10, 8, 30, 0, TimeSpan.Zero);

        var hash = ValidateIntegrityHasher.Compute("PROD", "client", "refresh", Params, end, "n1", issued);

        // The line starts with the version v1, and both times use the same UTC format as the
        // remove proof.
        Assert.Equal(Sha256Hex("v1|PROD|client|refresh|a=1;b=2|2027-01-01T00:00:00.0000000Z|n1|2026-12-10T08:30:00.0000000Z"), hash);
    }

    [Fact]
    public void IntegrityHash_WithoutEnd_LeavesEndEmpty()
    {
        var issued = new DateTimeOffset(2026, 12, 10, 8, 30, 0, TimeSpan.Zero);

        // A null end time leaves an empty field between the pipes.
        var hash = ValidateIntegrityHasher.Compute("PROD", "client", "refresh", Params, null, "n1", issued);

        Assert.Equal(Sha256Hex("v1|PROD|client|refresh|a=1;b=2||n1|2026-12-10T08:30:00.0000000Z"), hash);
    }

    [Fact]
    public void HaspKeyIds_AreDistinctAndSorted()
    {
        // Element and attribute names match in any case, duplicate IDs are merged and the result
        // is sorted.
        const string xml = "<haspscope><HASP ID=\"200\"/><hasp id=\"100\"><feature id=\"5\"/></hasp><hasp id=\"200\"/></haspscope>";

        Assert.Equal(new[] { "100", "200" }, HaspKeyDiscovery.ParseHaspKeyIds(xml));
    }

    [Fact]
    public void HaspKeyIds_InvalidOrBlankXml_GiveEmptyList()
    {
        // Unclosed or blank XML gives an empty list instead of an exception.
        Assert.Empty(HaspKeyDiscovery.ParseHaspKeyIds("<hasp id=\"1\">"));
        Assert.Empty(HaspKeyDiscovery.ParseHaspKeyIds(" "));
    }

    [Fact]
    public void LicensePlaintext_ReadsAndWritesWireNames()
    {
        const string json = "{\"datetime_start_utc\":\"2026-01-01T00:00:00Z\",\"client_id\":\"c1\",\"product_code\":\"P\",\"lic_kind\":\"local\",\"hasp_id\":\"H1\",\"max_instances\":2,\"params\":{\"seats\":\"5\"},\"Enc_16b\":\"ab\",\"hash\":\"00\"}";

        // Some wire names differ from the property names: "params" maps to parameters, and
        // lic_kind is a string enum.
        var license = JsonSerializer.Deserialize<LicensePlaintextV2>(json)!;
        var written = JsonSerializer.Serialize(license);

        Assert.Equal("5", license.parameters["seats"]);
        Assert.Equal(LicenseKinds.Local, license.lic_kind);
        Assert.Equal(2, license.max_instances);
        Assert.Equal("ab", license.Enc_16b);
        // The Z time compares equal to a plain DateTime because DateTime equality ignores Kind.
        Assert.Equal(new DateTime(2026, 1, 1), license.datetime_start_utc);
        // Serializing writes the same wire names back, so a round trip keeps the JSON shape.
        Assert.Contains("\"params\":{\"seats\":\"5\"}", written);
        Assert.Contains("\"Enc_16b\":\"ab\"", written);
        Assert.Contains("\"lic_kind\":\"local\"", written);
    }
}
