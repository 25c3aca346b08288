/*
 * Static helpers for byte-level work: hex and one-byte-per-char string conversion, big-endian
 * integer packing, BER length encoding, block splitting, XOR, padding to multiples of 8 and
 * 1-based bit access. ParseCertificate fills a certificate class from a recovered byte block. It
 * walks the class's FieldAttribute-marked properties in order, cuts each field's bytes, and then
 * checks the header, format and trailer bytes by class-qualified property name. The hex writers
 * produce uppercase digits with no separators, which is a form HexStringToByteArray reads back.
 * The CallAsyncFuncSynchronously wrappers block the calling thread until the task finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace CommonLib.Support
{
    public static class Functions
    {
        /// <summary>Converts hex string to byte array. </summary>
        /// <param name="hexString">Can have separators(spaces).</param>
        public static byte[] HexStringToByteArray(string hexString)
        {
            // A null input yields null rather than an exception.
            if (hexString == null)
            {
                return null;
            }
            //remove separators
            var correctHexString = hexString.Trim().Replace(" ", "");
            if (correctHexString.Length == 0)
            {
                return Array.Empty<byte>();
            }
            if (correctHexString.Length % 2 != 0)
            {
                throw new ArgumentOutOfRangeException("hexString", hexString, "hexString must contain an even number of characters.");
            }
            var byteArray = new byte[correctHexString.Length / 2];
            for (int i = 0; i < correctHexString.Length; i += 2)
            {
                // Each pair of hex digits becomes one byte, so "0A 1B" becomes "0A1B" and then
                // {0x0A, 0x1B}. HexNumber accepts either letter case.
                byteArray[i / 2] = byte.Parse(correctHexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return byteArray;
        }

        /// <summary>Splits array to small arrays(blocks) with the equal length(except last block).</summary>
        /// <param name="data">Data to split.</param>
        /// <param name="blockSizeBytes">Max size of all blocks.</param>
        public static List<byte[]> SplitDataToBlocks(byte[] data, int blockSizeBytes)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (blockSizeBytes <= 0)
            {
                throw new ArgumentException("Block size must be positive.", "blockSizeBytes");
            }
            var blocks = new List<byte[]>();
            // For example, 10 bytes with block size 4 give blocks of 4, 4 and 2 bytes, and empty
            // data gives an empty list.
            for (int i = 0; i < data.Length; i += blockSizeBytes)
            {
                var blockSize = Math.Min(blockSizeBytes, data.Length - i);
                var block = new byte[blockSize];
                Array.Copy(data, i, block, 0, blockSize);
                blocks.Add(block);
            }
            return blocks;
        }

        /// <summary>Big-endian conversion. (Left more significant)</summary>
        public static int BytesToIntBigEndian(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("Пустой массив");
            if (bytes.Length > 4)
                throw new OverflowException("Не помещается в int");

            // Each byte shifts the result left by 8 bits, so {0x01, 0x02} gives 0x0102 = 258. Four
            // bytes whose first byte has its top bit set give a negative int.
            int result = 0;
            foreach (var b in bytes)
                result = (result << 8) | b;

            return result;
        }
        public static string IntToHexString(int minLen, int intValue)
        {
            // The format "X" + minLen pads with zeros to at least minLen uppercase hex digits; for
            // example, (4, 255) gives "00FF". Longer values are not cut.
            return intValue.ToString("X" + minLen.ToString());
        }
        public static string IntLenToBerLen(int intValue)
        {
            // Values below 128 use the short form, a single byte, so 5 gives "05".
            if(Math.Abs(intValue)<128)
            {
                return intValue.ToString("X2");
            }
            int numBytes = 0;
            // Counts the significant bytes of the value; for example, 300 (0x12C) needs 2.
            for (int temp = intValue; temp != 0; temp >>= 8)
                numBytes++;

            // The first byte is 0x80 plus the byte count, so 300 encodes as "82" + "012C" =
            // "82012C" and 200 as "81C8".
            string result = (0x80 | numBytes).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);

            // Writes the value's bytes most significant first.
            for (int i = numBytes - 1; i >= 0; i--)
            {
                int shift = i * 8;
                byte changedByte = (byte)((intValue >> shift) & 0xFF);
                result += changedByte.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
            }
            return result;
        }
        public static string ByteArrayToHexString(byte[] bytes)
        {
            // The one-argument form maps null to an empty string, while the range form throws on
            // null.
            if (bytes == null)
            {
                return string.Empty;
            }
            return ByteArrayToHexString(bytes, 0, bytes.Length);
        }
        public static string ByteArrayToHexString(byte[] hex, int offset, int len)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));
            // offset + len must stay within the array; a len of 0 gives an empty string.
            if (offset < 0 || len < 0 || offset + len > hex.Length)
                throw new ArgumentOutOfRangeException(nameof(offset), "Position is out of range");
            StringBuilder builder = new StringBuilder(len * 2);
            for (int i = 0; i < len; i++)
            {
                // Writes two uppercase digits per byte with no separators, so {0x0A, 0xFF} gives
                // "0AFF".
                builder.Append(hex[offset + i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
        public static byte[] StringToByteArray(string text)
        {
            var res = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                // Each char is cast to its low 8 bits, so 'A' gives 0x41 and a char above U+00FF
                // loses its high byte.
                res[i] = (byte)text[i];
            }
            return res;
        }
        public static string ByteArrayToString(byte[] arr)
        {
            return ByteArrayToString(arr, 0, arr.Length);
        }
        public static string ByteArrayToString(byte[] arr, int offset, int len)
        {
            string res = "";
            for (int i = 0; i < len; i++)
            {
                // Each byte becomes the char with the same code (0 to 255), which reverses
                // StringToByteArray for such text.
                res += (char)arr[offset + i];
            }
            return res;
        }
        public static byte[] ShortToBytes(int nom)
        {
            // Splits the value into a high and a low byte, so 4660 (0x1234) gives {0x12, 0x34}.
            // Convert.ToByte throws OverflowException for any negative value and for values of
            // 65536 or more.
            return new byte[] { Convert.ToByte(nom / 256), Convert.ToByte(nom % 256) };
        }

        public static uint ByteArrayToUInt(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // Accepts 1 to 4 bytes so the result fits in a uint.
            if (data.Length == 0 || data.Length > 4)
                throw new ArgumentOutOfRangeException("length");

            uint result = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Reads big-endian, so {0x01, 0x00} gives 256 and four 0xFF bytes give 4294967295.
                // Unlike BytesToIntBigEndian, the result cannot turn negative.
                result = result * 256 + data[i];
            }
            return result;
        }

        public static byte[] XorBytes(byte[] b1, byte[] b2)
        {
            if (b1 == null || b2 == null)
                throw new ArgumentNullException(b1 == null ? "b1" : "b2", "Input array cannot be null");

            if (b1.Length != b2.Length)
                throw new ArgumentException("Arrays must have the same length");

            byte[] res = new byte[b1.Length];
            // The output has the same length as the inputs, and XOR-ing it with b2 again gives
            // back b1.
            for (int i = 0; i < b1.Length; i++)
                res[i] = (byte)(b1[i] ^ b2[i]);
            return res;
        }

        /// <summary>
        /// Дополняет массив байтов по стандарту ISO/IEC 9797-1 Padding Method 2.
        /// Гарантированно добавляет 0x80, затем дополняет до кратности 8.
        /// </summary>
        /// <param name="inputBytes">Исходный массив байтов.</param>
        /// <returns>Дополненный массив байтов.</returns>
        public static byte[] PadByteArray80(byte[] inputBytes)
        {
            // Преобразуем в список, чтобы можно было добавлять элементы
            List<byte> paddedList = inputBytes.ToList();

            // Всегда добавляем 0x80
            paddedList.Add(0x80);

            // Вычисляем, сколько ещё 0x00 нужно для кратности 8
            int paddingNeeded = 8 - (paddedList.Count % 8);

            // Если paddingNeeded = 8, это не проблема: просто не добавляем нули
            if (paddingNeeded != 8)
                paddedList.AddRange(Enumerable.Repeat((byte)0x00, paddingNeeded));

            // Преобразуем обратно в массив
            return paddedList.ToArray();
        }

        /// <summary>
        /// Pads with zero bytes up to the next multiple of 8 but adds nothing when the length
        /// already is one: 5 bytes become 8, 8 stay 8 and 0 stay 0. Unlike PadByteArray80, no 0x80
        /// marker byte is added.
        /// </summary>
        public static byte[] PadByteArray00(byte[] inputBytes)
        {
            List<byte> paddedList = inputBytes.ToList();

            int paddingNeeded = 8 - (paddedList.Count % 8);

            if (paddingNeeded != 8)
                paddedList.AddRange(Enumerable.Repeat((byte)0x00, paddingNeeded));

            return paddedList.ToArray();
        }

        public static bool IsBitSet(int bytePosition, int bitPosition, byte[] valueBytes)
        {
            if (bytePosition < 1 || bytePosition > valueBytes.Length)
                throw new ArgumentOutOfRangeException(nameof(bytePosition), "Номер байта выходит за пределы значения тега.");
            if (bitPosition < 1 || bitPosition > 8)
                throw new ArgumentOutOfRangeException(nameof(bitPosition), "Номер бита должен быть от 1 до 8.");

            // Positions are 1-based: byte 1 is valueBytes[0], and bit 1 is the least significant
            // bit, so bit 8 tests the mask 0x80.
            int byteIndex = bytePosition - 1;
            int bitIndex = bitPosition - 1;

            return (valueBytes[byteIndex] & (1 << bitIndex)) != 0;

        }
        public static void SetBit(int bytePosition, int bitPosition, byte[] valueBytes)
        {
            if (bytePosition < 1 || bytePosition > valueBytes.Length)
                throw new ArgumentOutOfRangeException(nameof(bytePosition), "Номер байта выходит за пределы значения тега.");
            if (bitPosition < 1 || bitPosition > 8)
                throw new ArgumentOutOfRangeException(nameof(bitPosition), "Номер бита должен быть от 1 до 8.");

            int byteIndex = bytePosition - 1;
            int bitIndex = bitPosition - 1;

            // Changes the caller's array in place; setting a bit that is already set leaves the
            // array unchanged.
            valueBytes[byteIndex] |= (byte)(1 << bitIndex);

        }
        public static void ClearBit(int bytePosition, int bitPosition, byte[] valueBytes)
        {
            if (bytePosition < 1 || bytePosition > valueBytes.Length)
                throw new ArgumentOutOfRangeException(nameof(bytePosition), "Номер байта выходит за пределы значения тега.");
            if (bitPosition < 1 || bitPosition > 8)
                throw new ArgumentOutOfRangeException(nameof(bitPosition), "Номер бита должен быть от 1 до 8.");

            int byteIndex = bytePosition - 1;
            int bitIndex = bitPosition - 1;

            // Clears the bit in place with the inverted mask; for example, bit 3 uses ~0x04 =
            // 0xFB.
            valueBytes[byteIndex] &= (byte)~(1 << bitIndex);
        }

        /// <summary>
        /// Fills a new T by cutting data into consecutive fields, one per property that has a
        /// FieldAttribute, in the order GetProperties returns them. Properties without the
        /// attribute are skipped and take no bytes.
        /// </summary>
        public static T ParseCertificate<T>(byte[] data)
    where T : new()
        {
            var cert = new T();
            int i = 0;

            foreach (var property in typeof(T).GetProperties())
            {
                var attribute = property.GetCustomAttribute<FieldAttribute>();
                if (attribute == null)
                    continue;

                int len = attribute.Length;
                // For a dynamic field, Length is the total size of all the other fields, so the
                // field gets the remainder. IssCertificate marks 36, so a 128-byte block gives its
                // key field 92 bytes.
                if (attribute.IsDynamicLength)
                {
                    len = data.Length - attribute.Length;
                }
                // The read position must stay inside data; bytes left over after the last field
                // are not checked.
                if (i + len > data.Length)
                    throw new ArgumentException("Invalid Length Certificate");

                var fieldData = new byte[len];
                Array.Copy(data, i, fieldData, 0, len);
                i += len;

                // Only the dynamic field loses its trailing 0xBB bytes, and this happens after i
                // has advanced, so later fields are still read from the right offsets.
                if (attribute.IsDynamicLength)
                    fieldData = RemoveTrailingPadding(fieldData);

                // A byte property takes the first byte of its field. Any type other than byte or
                // byte[] stops the parse with an exception.
                if (property.PropertyType == typeof(byte))
                {
                    property.SetValue(cert, fieldData[0]);
                }
                else if (property.PropertyType == typeof(byte[]))
                {
                    property.SetValue(cert, fieldData);
                }
                else
                {
                    throw new InvalidOperationException($"Unsupported property type: {property.PropertyType}");
                }

                // Validation runs after the value is assigned and keys on "TypeName.PropertyName".
                // Renaming a certificate class or property therefore skips its check.
                ValidateField(typeof(T).Name + "." + property.Name, fieldData);
            }

            return cert;
        }

        private static void ValidateField(string fieldName, byte[] data)
        {
            // Names without a case here pass unchecked, and each check looks only at the field's
            // first byte.
            switch (fieldName)
            {
                case "IssCertificate.RecoveredDataHeader":
                case "IccCertificate.RecoveredDataHeader":
                    if (data[0] != 0x6A)
                        throw new ArgumentException($"Invalid {fieldName}. Expected: 0x6A, Actual: {data[0]:X2}");
                    break;

                case "IssCertificate.CertificateFormat":
                    if (data[0] != 0x02)
                        throw new ArgumentException($"Invalid {fieldName} for Issuer certificate. Expected: 0x02, Actual: {data[0]:X2}");
                    break;

                case "IccCertificate.CertificateFormat":
                    if (data[0] != 0x04)
                        throw new ArgumentException($"Invalid {fieldName} for ICC certificate. Expected: 0x04, Actual: {data[0]:X2}");
                    break;

                case "IssCertificate.RecoveredDataTrailer":
                case "IccCertificate.RecoveredDataTrailer":
                    if (data[0] != 0xBC)
                        throw new ArgumentException($"Invalid {fieldName}. Expected: 0xBC, Actual: {data[0]:X2}");
                    break;
            }
        }

        public static byte[] RemoveTrailingPadding(byte[] data, byte paddingByte = 0xBB)
        {
            // Scans back from the end past paddingByte (0xBB by default), so {0x01, 0xBB, 0xBB}
            // gives {0x01}. An all-padding or empty array gives an empty one.
            int end = data.Length - 1;

            while (end >= 0 && data[end] == paddingByte)
                end--;

            if (end < 0)
                return Array.Empty<byte>();

            var result = new byte[end + 1];
            Array.Copy(data, 0, result, 0, result.Length);

            return result;
        }


        public static string SubstringN(this string @this, int index, int count)
        {
            // Null and empty strings come back unchanged. A range running past the end gives ""
            // instead of an exception, so "abc".SubstringN(1, 5) returns "".
            if (string.IsNullOrEmpty(@this))
                return @this;
            else if ((index + count) <= @this.Length)
                return @this.Substring(index, count);
            else return "";
        }
        public static string SubstringN(this string @this, int index)
        {
            if (string.IsNullOrEmpty(@this))
                return @this;
            else if (index <= @this.Length)
                return @this.Substring(index);
            else return "";
        }

        /// <summary>
        /// Вызывает асинхронный метод, возвращающий значение Task<T>, и выполняет его синхронно.
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого значения асинхронного метода.</typeparam>
        /// <param name="asyncFunc">Функция, возвращающая Task<T>.</param>
        /// <returns>Результат асинхронного метода.</returns>
        public static T CallAsyncFuncSynchronously<T>(Func<Task<T>> asyncFunc)
        {
            // GetResult blocks until the task ends and rethrows its exception directly rather than
            // wrapped in an AggregateException.
            return asyncFunc().GetAwaiter().GetResult();
        }
        /// <summary>
        /// Вызывает асинхронный метода, возвращающий значение Task., и выполняет его синхронно.
        /// </summary>
        /// <param name="asyncFunc">Функция, возвращающая Task.</param>
        public static void CallAsyncFuncSynchronously(Func<Task> asyncFunc)
        {
            asyncFunc().GetAwaiter().GetResult();
        }
    }
}
