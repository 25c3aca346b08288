/*
 * Parses a flat sequence of TLV entries by converting the bytes to hex and back, choosing tag
 * sizes by the BER continuation bits and by two fixed first-byte lists. Each entry's length is a
 * single byte, and constructed values are not opened. Entries are gathered in a dictionary keyed
 * by tag hex, so a repeated tag keeps only its last value. Any exception while reading ends the
 * scan with the entries found so far. The result uses TLVParser.TLVItem, the same shape that
 * TLVParser.Parse returns.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.Support
{
    public static class OldCDPTLVParser
    {

        public static List<TLVParser.TLVItem> Parse(byte[] data)
        {
            return ParseChipData(Functions.ByteArrayToHexString(data));
        }
        private static List<TLVParser.TLVItem> ParseChipData(string rawChipData)
        {
            Int32 posGetTag = 0;
            Dictionary<string, (string tagData, string tag)> tags = new Dictionary<string, (string tagData, string tag)>();
            // Reading past the end throws, either IndexOutOfRangeException from indexing or
            // ArgumentException from BlockCopy. The empty catch turns either into a normal end of
            // the scan and keeps the earlier entries.
            try
            {
                // posGetTag counts bytes while rawChipData holds two hex digits per byte, so the
                // loop runs while at least one byte is left.
                while (posGetTag * 2 < rawChipData.Length - 1)
                {
                    Int32 posEndTag = posGetTag;
                    // The whole hex string is decoded again on every pass, and posGetTag moves to
                    // the byte after the entry just read.
                    Dictionary<string, (string tagData, string tag)> firstTag = GetFirstTLVTag(Functions.HexStringToByteArray(rawChipData), posEndTag, out posGetTag);
                    foreach (var item in firstTag)
                    { 
                        tags[item.Key] = item.Value;
                    }
                }

            }
            catch
            {

            }
            var list = new List<TLVParser.TLVItem>();
            foreach (var item in tags)
            {
                // Length is the value's byte count (hex length / 2), and Raw is the hex of the
                // tag, length byte and value together. For example, tag 50 with length 02 and
                // value 4142 gives Raw "50024142".
                list.Add(new TLVParser.TLVItem(Functions.HexStringToByteArray(item.Key), item.Value.tagData.Length / 2, Functions.HexStringToByteArray(item.Value.tagData), item.Value.tag));
            }
            return list;
        }
        /// <summary>
        /// Reads one entry at startIndex and returns it as a one-entry dictionary keyed by the
        /// tag's hex, holding the value hex and the raw hex. endTagIndex is set to the byte after
        /// the value.
        /// </summary>
        private static Dictionary<string, (string tagData, string tag)> GetFirstTLVTag(byte[] data, Int32 startIndex, out Int32 endTagIndex)
        {
            Dictionary<string, (string tagData, string tag)> res = new Dictionary<string, (string tagData, string tag)>();

            Byte[] tagBuf;
            Int32 tagSize = 0;
            Byte[] valueBuf;

            Int32 curPos = startIndex;
            List<Byte> tag = new List<Byte>();

            // определяем размер тэга
            if ((data[curPos + tagSize++] & 0x1F) == 0x1F)
            {
                // The test above already counted the first byte. When its low five bits are all
                // set, this loop counts each following byte and stops after the first one without
                // bit 0x80, so 9F 02 gives size 2 and 9F 81 01 gives 3.
                do
                {
                }
                while ((data[curPos + tagSize++] & 0x80) == 0x80);
            }
            // Size 1 here means the first byte's low five bits were not all set, and only then are
            // the lists consulted. A match on a prefix in _cdpFirstByteOfThreeBytes gives size 3,
            // and otherwise a match in _cdpFirstByteOfTwoBytes gives size 2; for example, a tag
            // starting AA or 01 is read as two bytes. No match keeps size 1.
            if (tagSize == 1)
            {
                bool sizeFound = false;
                foreach (var firstData in _cdpFirstByteOfThreeBytes)
                {
                    if (sizeFound)
                    {
                        break;
                    }
                    // Compares the list entry byte by byte, and a match is recorded only when its
                    // last byte also matches.
                    for (int i = 0; i < firstData.Length; i++)
                    {
                        if (data[curPos + i] != firstData[i])
                        {
                            break;
                        }
                        else if (i == firstData.Length - 1)
                        {
                            tagSize = 3;
                            sizeFound = true;
                        }
                    }
                }
                if (!sizeFound)
                {

                    foreach (var firstData in _cdpFirstByteOfTwoBytes)
                    {
                        if (sizeFound)
                        {
                            break;
                        }
                        for (int i = 0; i < firstData.Length; i++)
                        {
                            if (data[curPos + i] != firstData[i])
                            {
                                break;
                            }
                            else if (i == firstData.Length - 1)
                            {
                                tagSize = 2;
                                sizeFound = true;
                            }
                        }
                    }
                }
            }
            tagBuf = new Byte[tagSize];
            Buffer.BlockCopy(data, curPos, tagBuf, 0, tagSize);
            // tag collects the tag, the length byte and the value, which together form the raw
            // hex.
            tag.AddRange(tagBuf);

            curPos += tagSize;

            tag.Add(data[curPos]);
            // The length is always the single next byte, taken as it is (0 to 255), so 0x81 means
            // 129 value bytes rather than a long-form marker.
            Int32 valueSize = data[curPos++];

            valueBuf = new Byte[valueSize];
            Buffer.BlockCopy(data, curPos, valueBuf, 0, valueSize);
            tag.AddRange(valueBuf);
            res.Add(Functions.ByteArrayToHexString(tagBuf), new (Functions.ByteArrayToHexString(valueBuf), Functions.ByteArrayToHexString(tag.ToArray())));
            endTagIndex = curPos + valueSize;
            return res;
        }
        /// <summary>
        /// Single first bytes that make an otherwise one-byte tag two bytes long.
        /// </summary>
        private static List<byte[]> _cdpFirstByteOfTwoBytes = new List<byte[]>()
        {
            Functions.HexStringToByteArray("DF"),
            Functions.HexStringToByteArray("9F"),
            Functions.HexStringToByteArray("5F"),
            Functions.HexStringToByteArray("FF"),
            Functions.HexStringToByteArray("AA"),
            Functions.HexStringToByteArray("BF"),
            Functions.HexStringToByteArray("EF"),
            Functions.HexStringToByteArray("1F"),
            Functions.HexStringToByteArray("EE"),
            Functions.HexStringToByteArray("3F"),
            Functions.HexStringToByteArray("1E"),
            Functions.HexStringToByteArray("02"),
            Functions.HexStringToByteArray("01"),
            Functions.HexStringToByteArray("03"),
            Functions.HexStringToByteArray("04"),
        };

        /// <summary>
        /// Two-byte prefixes that are checked before the two-byte list; a match makes the tag three
        /// bytes long.
        /// </summary>
        private static List<byte[]> _cdpFirstByteOfThreeBytes = new List<byte[]>()
        {
            Functions.HexStringToByteArray("DF80"),
            Functions.HexStringToByteArray("DFC8"),
        };
    }

}
