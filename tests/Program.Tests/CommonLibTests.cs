/*
 * Exercises the shared support code: the BER-TLV parser and its older counterpart, the byte, hex
 * and bit helpers, certificate parsing of recovered issuer and ICC blocks, and JSON localization
 * catalogs. Hex and IssuerBlock build inputs from hex text, so each case reads as the bytes under
 * test. The catalog test writes its own language file into a temporary directory and deletes it
 * afterwards.
 */
using CommonLib.Localization;
using CommonLib.Support;

namespace Program.Tests;

public class CommonLibTests
{
    /// <summary>
    /// The first 14 bytes of an issuer block; the parse test reads bytes 2 to 5 as the identifier
    /// and the last byte as the key length 0x80.
    /// </summary>
    private const string IssuerHead = "6A02123456FF1230000001010180";

    private static byte[] Hex(string hex) => Functions.HexStringToByteArray(hex);

    private static byte[] IssuerBlock(string head = IssuerHead, string trailer = "BC")
    {
        // Appends 03, the 3-byte key A1A2A3, two 0xBB bytes, a 20-byte hash of 0x11 bytes and the
        // trailer, 41 bytes in all; 0xBC is the valid trailer.
        return Hex(head + "03" + "A1A2A3" + "BBBB" + new string('1', 40) + trailer);
    }

    [Fact]
    public void TlvParse_ReadsFciWithChildrenAfterParent()
    {
        // 6F (length 0x17) holds 84 (length 0x0E = 14) and A5 (length 5), and A5 holds the
        // two-byte tag 5F2D; the result is flat, with each constructed item followed by its
        // children.
        var items = TLVParser.Parse(Hex("6F17840E315041592E5359532E4444463031A5055F2D02656E"));

        Assert.Equal(new[] { "6F", "84", "A5", "5F2D" }, items.Select(i => Functions.ByteArrayToHexString(i.Tag)));
        Assert.Equal(14, items[1].Length);
        // Raw keeps the tag and length bytes, not just the value.
        Assert.Equal("A5055F2D02656E", items[2].Raw);
        Assert.Equal("656E", Functions.ByteArrayToHexString(items[3].Value));
    }

    [Fact]
    public void TlvParse_ReadsLongFormLength()
    {
        var value = new string('0', 2 * 200);

        // 81 means one length byte follows, and C8 is 200, so the value is 200 zero bytes.
        var item = Assert.Single(TLVParser.Parse(Hex("9F1081C8" + value)));

        Assert.Equal(200, item.Length);
        Assert.Equal("9F1081C8" + value, item.Raw);
    }

    [Fact]
    public void TlvParse_RejectsNullTruncatedAndIndefinite()
    {
        // In order: null input, a tag with no length, a long-form length whose 2 length bytes are
        // missing, a value shorter than its declared 4 bytes, and the indefinite length 80, which
        // counts as unsupported rather than malformed.
        Assert.Throws<ArgumentNullException>(() => TLVParser.Parse(null!));
        Assert.Throws<ArgumentException>(() => TLVParser.Parse(Hex("9F10")));
        Assert.Throws<ArgumentException>(() => TLVParser.Parse(Hex("9F1082")));
        Assert.Throws<ArgumentException>(() => TLVParser.Parse(Hex("5A0401")));
        Assert.Throws<NotSupportedException>(() => TLVParser.Parse(Hex("5A80")));
    }

    [Fact]
    public void OldCdpParse_UsesFirstByteLists_AndKeepsItemsBeforeMalformedTail()
    {
        // 01 starts a two-byte tag here, unlike the BER rule where only low bits 11111 do so. The
        // last item declares 5 bytes but has 1; it is dropped and the earlier items are kept.
        var items = OldCDPTLVParser.Parse(Hex("9F0206000000000100" + "010202AABB" + "5A021234" + "8A0501"));

        Assert.Equal(new[] { "9F02", "0102", "5A" }, items.Select(i => Functions.ByteArrayToHexString(i.Tag)));
        Assert.Equal("010202AABB", items[1].Raw);
        Assert.Equal("5A021234", items[2].Raw);
        Assert.Equal(6, items[0].Length);
    }

    [Fact]
    public void Functions_ConvertBytesAndHex()
    {
        // Spaces are skipped and lower-case digits are accepted.
        Assert.Equal(new byte[] { 0x0A, 0x1B }, Hex(" 0A 1b "));
        Assert.Equal("0A1B", Functions.ByteArrayToHexString(new byte[] { 0x0A, 0x1B }));
        // 5 bytes in blocks of 2 give 2, 2 and a short last block of 1.
        Assert.Equal(new[] { 2, 2, 1 }, Functions.SplitDataToBlocks(new byte[5], 2).Select(b => b.Length));
        Assert.Equal(0x010203, Functions.BytesToIntBigEndian(new byte[] { 1, 2, 3 }));
        Assert.Equal(uint.MaxValue, Functions.ByteArrayToUInt(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
        // The first argument is the width in hex digits, so 255 is left-padded to 00FF.
        Assert.Equal("00FF", Functions.IntToHexString(4, 255));
        Assert.Equal("7F", Functions.IntLenToBerLen(127));
        // 127 fits the short form; 300 needs the long form 82 followed by the two length bytes 01
        // 2C.
        Assert.Equal("82012C", Functions.IntLenToBerLen(300));
        Assert.Equal("AB", Functions.ByteArrayToString(Functions.StringToByteArray("AB")));
        Assert.Equal(new byte[] { 0x41, 0x42 }, Functions.StringToByteArray("AB"));
        // Big-endian: 258 = 0x0102.
        Assert.Equal(new byte[] { 0x01, 0x02 }, Functions.ShortToBytes(258));
        Assert.Equal(new byte[] { 0xF0 }, Functions.XorBytes(new byte[] { 0x0F }, new byte[] { 0xFF }));
        Assert.Equal("b", "abc".SubstringN(1, 1));
        // SubstringN clamps instead of throwing: a length past the end is cut short, and a start
        // at or past the end gives "".
        Assert.Equal("", "abc".SubstringN(2, 2));
        Assert.Equal("", "abc".SubstringN(4));
        Assert.Equal(5, Functions.CallAsyncFuncSynchronously(() => Task.FromResult(5)));
    }

    [Fact]
    public void Functions_PadAndSetBits()
    {
        var bits = new byte[] { 0x01 };
        // Bytes are numbered from 1 and bits from 1 to 8, with 8 the high bit, so 0x01 becomes
        // 0x81 and then 0x80.
        Functions.SetBit(1, 8, bits);
        Functions.ClearBit(1, 1, bits);

        // 0x80 is appended and zeros fill to the next 8-byte boundary; seven bytes need only the
        // 0x80.
        Assert.Equal(Hex("0180000000000000"), Functions.PadByteArray80(new byte[] { 0x01 }));
        Assert.Equal(Hex("0102030405060780"), Functions.PadByteArray80(Hex("01020304050607")));
        Assert.Equal(Hex("0100000000000000"), Functions.PadByteArray00(new byte[] { 0x01 }));
        Assert.Equal(new byte[] { 0x80 }, bits);
        Assert.True(Functions.IsBitSet(1, 8, bits));
        Assert.False(Functions.IsBitSet(1, 1, bits));
        // Trailing 0xBB bytes are stripped, and an array made only of 0xBB becomes empty.
        Assert.Equal(new byte[] { 0x01 }, Functions.RemoveTrailingPadding(new byte[] { 0x01, 0xBB, 0xBB }));
        Assert.Empty(Functions.RemoveTrailingPadding(new byte[] { 0xBB }));
    }

    [Fact]
    public void Functions_RejectBadInput()
    {
        // An odd number of hex digits is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Hex("ABC"));
        Assert.Throws<ArgumentException>(() => Functions.SplitDataToBlocks(new byte[2], 0));
        // Five bytes cannot fit in an int; ByteArrayToUInt refuses more than four bytes with a
        // range error instead.
        Assert.Throws<OverflowException>(() => Functions.BytesToIntBigEndian(new byte[5]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Functions.ByteArrayToUInt(new byte[5]));
        Assert.Throws<ArgumentException>(() => Functions.XorBytes(new byte[1], new byte[2]));
        // Bit numbers outside 1 to 8 and byte numbers past the end of the array are range errors.
        Assert.Throws<ArgumentOutOfRangeException>(() => Functions.IsBitSet(1, 9, new byte[1]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Functions.SetBit(2, 1, new byte[1]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Functions.ClearBit(1, 0, new byte[1]));
    }

    [Fact]
    public void ParseCertificate_SplitsIssuerAndIccFields()
    {
        var issuer = Functions.ParseCertificate<IssCertificate>(IssuerBlock());
        // The ICC layout, as the asserts read it: header 6A04, a 10-byte PAN, eight bytes ending
        // in the key length 0xBB, then 03, the key A1A2A3 and two 0xBB bytes, the 20-byte hash and
        // BC.
        var icc = Functions.ParseCertificate<IccCertificate>(Hex("6A04" + "5413330089600010FFFF" + "12300000010101BB" + "03A1A2A3BBBB" + new string('2', 38) + "BB" + "BC"));

        Assert.Equal(Hex("123456FF"), issuer.IssuerIdentifier);
        Assert.Equal(0x80, issuer.IssuerPublicKeyLength);
        Assert.Equal(Hex("A1A2A3"), issuer.IssuerPublicKey);
        Assert.Equal(20, issuer.HashResult.Length);
        Assert.Equal(0xBC, issuer.RecoveredDataTrailer);
        Assert.Equal(Hex("5413330089600010FFFF"), icc.ApplicationPAN);
        Assert.Equal(Hex("A1A2A3"), icc.IccPublicKey);
        Assert.Equal(0xBB, icc.ICCPublicKeyLength);
        Assert.Equal(Hex(new string('2', 38) + "BB"), icc.HashResult);
    }

    [Fact]
    public void ParseCertificate_RejectsWrongHeaderFormatTrailerAndShortBlock()
    {
        // Each of these is refused: a wrong first byte, format 04 given to the issuer parser, an
        // issuer-format block given to the ICC parser, a wrong trailer and a 6-byte block.
        Assert.Throws<ArgumentException>(() => Functions.ParseCertificate<IssCertificate>(IssuerBlock("6B" + IssuerHead[2..])));
        Assert.Throws<ArgumentException>(() => Functions.ParseCertificate<IssCertificate>(IssuerBlock("6A04" + IssuerHead[4..])));
        Assert.Throws<ArgumentException>(() => Functions.ParseCertificate<IccCertificate>(Hex("6A02" + new string('0', 80))));
        Assert.Throws<ArgumentException>(() => Functions.ParseCertificate<IssCertificate>(IssuerBlock(trailer: "BD")));
        Assert.Throws<ArgumentException>(() => Functions.ParseCertificate<IssCertificate>(Hex("6A0212345678")));
    }

    [Fact]
    public void JsonCatalogs_ReadFlattenedKeys_AndChainToFallback()
    {
        // The catalog reads Langs/<assembly name>/<language>.json under the given base directory,
        // so the test builds that tree in a new temporary directory.
        var baseDirectory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var module = typeof(CommonLibTests).Assembly.GetName().Name!;
            Directory.CreateDirectory(Path.Combine(baseDirectory, "Langs", module));
            // Nested objects become dotted keys, and non-string values such as 3 come back as
            // text.
            File.WriteAllText(Path.Combine(baseDirectory, "Langs", module, "en.json"), "{\"Menu\":{\"Open\":\"Open file\"},\"Count\":3}");

            var catalog = new JsonLocalizationCatalog(typeof(CommonLibTests).Assembly, "en", baseDirectory);
            // No de.json exists, so this catalog has no entries.
            var missingFile = new JsonLocalizationCatalog(module, "de", baseDirectory);
            var chained = new ChainedLocalizationCatalog(missingFile, catalog);

            // Lookup ignores case: "menu.open" finds Menu.Open.
            Assert.Equal("Open file", catalog.GetString("menu.open"));
            Assert.Equal("3", catalog.GetString("Count"));
            // A missing key comes back as the key text itself.
            Assert.Equal("Menu.Close", catalog.GetString("Menu.Close"));
            Assert.Equal("Menu.Open", missingFile.GetString("Menu.Open"));
            // The chain moves on to the next catalog when the first one has no entry.
            Assert.Equal("Open file", chained.GetString("Menu.Open"));
        }
        finally
        {
            // The recursive delete runs even when an assertion fails.
            Directory.Delete(baseDirectory, true);
        }
    }
}
