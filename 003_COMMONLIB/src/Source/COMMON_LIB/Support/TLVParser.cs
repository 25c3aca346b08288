/*
 * Parses BER-TLV bytes into a flat list of TLVItem records. ParseRecursive reads the tag, length
 * and value in turn. For a constructed tag it parses the value again and appends the children
 * right after their parent, so the list is in pre-order with the parents kept. Malformed input
 * throws out of Parse instead of returning a partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.Support
{
    public static class TLVParser
    {
        /// <summary>
        /// Length is the decoded value length, and Raw is the uppercase hex of the tag, length
        /// bytes and value as they appeared.
        /// </summary>
        public record TLVItem(byte[] Tag, int Length, byte[] Value, string Raw);

        public static List<TLVItem> Parse(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            List<TLVItem> result = new List<TLVItem>();
            int startPos = 0;
            ParseRecursive(data, ref startPos, data.Length, result);
            return result;
        }

        private static void ParseRecursive(ReadOnlySpan<byte> data, ref int currPos, int endPos, List<TLVItem> result)
        {
            while (currPos < endPos)
            {
                string raw = "";
                var tagStart = currPos;
                Int32 tagSize = 1;
                // When the low five bits are all set, the tag has more bytes: following bytes are
                // taken while the previous one has bit 0x80, and the end of the buffer also stops
                // the scan. So 9F 02 is a 2-byte tag and 9F 81 01 a 3-byte one.
                if ((data[currPos] & 0x1F) == 0x1F)
                {
                    do
                    {
                        tagSize++;
                    }
                    while ((currPos + tagSize < data.Length) && ((data[currPos + tagSize - 1] & 0x80) == 0x80));
                }
                var tag = data.Slice(tagStart, tagSize).ToArray();
                currPos += tagSize;
                raw += Functions.ByteArrayToHexString(tag);

                if (currPos >= data.Length)
                    throw new ArgumentException("Недостаточно данных для длины.");

                List<byte> lengthBytes = new List<byte>();

                byte length = data[currPos++];
                lengthBytes.Add(length);
                int valueLength;

                // In the long form, the low 7 bits say how many length bytes follow, read
                // big-endian, so 82 01 2C means 300. A lone 0x80, which marks indefinite length,
                // is refused.
                if ((length & 0x80) == 0x80)
                {
                    int lengthByteCount = length & 0x7F;
                    if (lengthByteCount == 0)
                        throw new NotSupportedException("Неопределённая длина не поддерживается.");

                    if (currPos + lengthByteCount > data.Length)
                        throw new ArgumentException("Недостаточно данных для составной длины.");

                    valueLength = 0;
                    for (int i = 0; i < lengthByteCount; i++)
                    {
                        lengthBytes.Add(data[currPos]);
                        valueLength = (valueLength << 8) | data[currPos++];
                    }
                }
                else
                {
                    // In the short form, a byte from 0x00 to 0x7F is the length itself.
                    valueLength = length;
                }
                raw += Functions.ByteArrayToHexString(lengthBytes.ToArray());
                if (currPos + valueLength > data.Length)
                    throw new ArgumentException("Недостаточно данных для значения TLV.");

                var value = data.Slice(currPos, valueLength).ToArray();
                currPos += valueLength;
                raw += Functions.ByteArrayToHexString(value);

                result.Add(new TLVItem(tag, valueLength, value, raw));

                // Bit 0x20 of the first tag byte marks a constructed value. Its children are
                // parsed from the value's own copy with positions starting at 0, and an error in
                // them also aborts the whole parse.
                if ((tag[0] & 0x20) == 0x20)
                {
                    var nestedStart = 0;
                    ParseRecursive(value, ref nestedStart, value.Length, result);
                }
            }
        }
    }
}
