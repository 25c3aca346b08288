using System.Security.Cryptography;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;

namespace CipherTool
{
    /// <summary>
    /// Представляет RSA-ключ, сгенерированный с помощью BouncyCastle.
    /// </summary>
    public class RsaKey
    {
        private AsymmetricKeyParameter? _publicKey;
        private AsymmetricKeyParameter? _privateKey;

        /// <summary>
        /// Минимально допустимый размер ключа в байтах.
        /// </summary>
        public const int MinKeySizeBytes = 128;

        /// <summary>
        /// Максимально допустимый размер ключа в байтах.
        /// </summary>
        public const int MaxKeySizeBytes = 512;

        /// <summary>
        /// Экспонента RSA по умолчанию.
        /// </summary>
        public const long DefaultPublicExponent = 65537;

        /// <summary>
        /// Размер ключа в битах.
        /// </summary>
        public int KeySizeInBits { get; private set; }

        /// <summary>
        /// Публичная экспонента.
        /// </summary>
        public System.Numerics.BigInteger PublicExponent { get; private set; }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RsaKey"/> и генерирует пару RSA-ключей с указанным размером и, опционально, публичной экспонентой.
        /// </summary>
        /// <param name="keySizeInBytes">Размер ключа в байтах. Должен быть в диапазоне от <see cref="MinKeySizeBytes"/> до <see cref="MaxKeySizeBytes"/>.</param>
        /// <param name="publicExponent">Необязательная публичная экспонента. Если не указана, используется стандартное значение 65537.</param>
        /// <exception cref="ArgumentOutOfRangeException">Возникает, если размер ключа выходит за допустимый диапазон.</exception>
        public RsaKey(int keySizeInBytes, int? publicExponent = null)
        {
            // The range 128..512 bytes corresponds to 1024..4096-bit keys.
            if (keySizeInBytes < MinKeySizeBytes || keySizeInBytes > MaxKeySizeBytes)
                throw new ArgumentOutOfRangeException(nameof(keySizeInBytes),
                    $"Размер ключа должен быть в диапазоне от {MinKeySizeBytes} до {MaxKeySizeBytes} байт.");

            long exp = publicExponent ?? DefaultPublicExponent;
            ValidatePublicExponent(exp);

            PublicExponent = exp;
            KeySizeInBits = keySizeInBytes * 8;

            var keyPair = GenerateKeyPair(KeySizeInBits, exp);
            _privateKey = keyPair.Private;
            _publicKey = keyPair.Public;
        }

        /// <summary>
        /// Инициализирует пустой объект RsaKey без генерации ключей.
        /// </summary>
        public RsaKey()
        {
            // Until one of the Import methods runs, the export, encrypt and decrypt calls and
            // ModulusLengthInBytes all throw InvalidOperationException.
            _privateKey = null;
            _publicKey = null;
            KeySizeInBits = 0;
            PublicExponent = 0;
        }

        private static void ValidatePublicExponent(long exponent)
        {
            if (exponent <= 1)
                throw new ArgumentException("Публичная экспонента должна быть больше 1.", nameof(exponent));

            // An even exponent shares the factor 2 with (p-1)(q-1) and has no inverse there, so no
            // private exponent could exist.
            if ((exponent & 1) == 0)
                throw new ArgumentException("Публичная экспонента должна быть нечётной.", nameof(exponent));
        }

        /// <summary>
        /// Генерирует пару RSA-ключей с заданным размером и публичной экспонентой.
        /// </summary>
        /// <param name="keySize">Размер ключа в битах.</param>
        /// <param name="publicExponent">Публичная экспонента.</param>
        /// <returns>Пара ключей в формате BouncyCastle.</returns>
        private static AsymmetricCipherKeyPair GenerateKeyPair(int keySize, long publicExponent)
        {
            // The long is converted through its decimal string into a BouncyCastle BigInteger.
            var exponent = new BigInteger(publicExponent.ToString());

            var generator = new RsaKeyPairGenerator();
            var parameters = new RsaKeyGenerationParameters(
                publicExponent: exponent,
                random: new SecureRandom(),
                strength: keySize,
                certainty: 25);

            generator.Init(parameters);
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Возвращает строковое представление объекта RsaKey.
        /// </summary>
        public override string ToString()
        {
            return $"RsaKey [KeySize: {KeySizeInBits} bits, PublicExponent: {PublicExponent}]";
        }

        /// <summary>
        /// Экспортирует публичный ключ в формат DER (ASN.1 RSAPublicKey).
        /// </summary>
        /// <returns>Массив байт с публичным ключом в формате DER.</returns>
        /// <exception cref="InvalidOperationException">Если публичный ключ не инициализирован.</exception>
        public byte[] ExportPublicKeyToDer()
        {
            // Локальная функция для кодирования большого целого числа как DER INTEGER
            byte[] EncodeInteger(byte[] value)
            {
                using var ms = new MemoryStream();
                using var bw = new BinaryWriter(ms);

                bw.Write((byte)0x02); // Тег INTEGER
                WriteDerLength(bw, value.Length);
                bw.Write(value);

                return ms.ToArray();
            }

            if (_publicKey == null)
                throw new InvalidOperationException("Public key is not initialized.");

            if (_publicKey is not RsaKeyParameters rsaPublicKey || rsaPublicKey.IsPrivate)
                throw new InvalidOperationException("Stored key is not a valid RSA public key.");

            // Получаем байты по модулю и экспоненте
            byte[] modulusBytes = rsaPublicKey.Modulus.ToByteArray();
            // ToByteArray gives the signed minimal form, with a leading 0x00 when the top bit is
            // set, which a positive DER INTEGER needs. A 2048-bit modulus gives 257 content bytes,
            // encoded as 02 82 01 01.
            byte[] exponentBytes = rsaPublicKey.Exponent.ToByteArray();

            // Кодируем modulus и exponent как DER INTEGER
            byte[] modulusDer = EncodeInteger(modulusBytes);
            byte[] exponentDer = EncodeInteger(exponentBytes);

            // Формируем DER SEQUENCE: 0x30 <длина> <modulus> <exponent>
            using var msFinal = new MemoryStream();
            using var bwFinal = new BinaryWriter(msFinal);

            // The result is the bare RSAPublicKey SEQUENCE { modulus, exponent }, the same form
            // ImportPublicKeyFromDer reads back.
            bwFinal.Write((byte)0x30); // Тег SEQUENCE
            int seqLength = modulusDer.Length + exponentDer.Length;
            WriteDerLength(bwFinal, seqLength);

            bwFinal.Write(modulusDer);
            bwFinal.Write(exponentDer);

            return msFinal.ToArray();
        }

        /// <summary>
        /// Записывает длину в формате DER.
        /// </summary>
        /// <param name="bw">BinaryWriter для записи.</param>
        /// <param name="length">Длина для записи.</param>
        private static void WriteDerLength(BinaryWriter bw, int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            // Lengths up to 127 use the one-byte short form, and 0 is written as a single 00.
            if (length <= 127)
            {
                bw.Write((byte)length);
            }
            else
            {
                // The long form is 0x80 | byte count, then the length big-endian with no leading
                // zeros. Example: 300 = 0x012C is written 82 01 2C. An int needs at most 4 bytes.
                Span<byte> lenBytes = stackalloc byte[4];
                int n = 0;
                int len = length;
                while (len > 0)
                {
                    lenBytes[3 - n] = (byte)(len & 0xFF);
                    len >>= 8;
                    n++;
                }
                bw.Write((byte)(0x80 | n));
                for (int i = 4 - n; i < 4; i++)
                    bw.Write(lenBytes[i]);
            }
        }

        /// <summary>
        /// Импортирует публичный RSA-ключ из формата DER (ASN.1 RSAPublicKey).
        /// </summary>
        /// <param name="derEncoded">Входной массив байт, содержащий DER-закодированный публичный ключ.</param>
        /// <exception cref="ArgumentException">Выбрасывается, если входные данные не являются валидной структурой RSAPublicKey.</exception>
        /// <exception cref="CryptographicException">Выбрасывается, если возникает ошибка при разборе ключа.</exception>
        public void ImportPublicKeyFromDer(byte[] derEncoded)
        {
            if (derEncoded == null)
                throw new ArgumentNullException(nameof(derEncoded));

            // Парсим как ASN.1 структуру
            var asn1Object = Asn1Object.FromByteArray(derEncoded);
            // Only a two-element SEQUENCE is accepted: modulus first, then the public exponent.
            if (asn1Object is not Asn1Sequence seq || seq.Count != 2)
                throw new ArgumentException("Invalid RSAPublicKey DER structure.", nameof(derEncoded));

            // Извлекаем modulus и public exponent
            var modulus = DerInteger.GetInstance(seq[0]);
            var publicExponent = DerInteger.GetInstance(seq[1]);

            // PositiveValue reads the INTEGER contents as an unsigned magnitude, so a missing sign
            // byte does not produce a negative value.
            BigInteger modulusBigInteger = modulus.PositiveValue;
            BigInteger exponentBigInteger = publicExponent.PositiveValue;

            // Создаём публичный ключ
            _publicKey = new RsaKeyParameters(
                isPrivate: false,
                modulus: modulusBigInteger,
                exponent: exponentBigInteger);

            // KeySizeInBits is the modulus bit length here, not bytes * 8, so leading zero bits
            // make it smaller.
            KeySizeInBits = modulusBigInteger.BitLength;
            // The value passes through its decimal string to move from the BouncyCastle BigInteger
            // to System.Numerics.BigInteger.
            PublicExponent = System.Numerics.BigInteger.Parse(exponentBigInteger.ToString());
        }

        public int ModulusLengthInBytes
        {
            get
            {
                if (_publicKey is not RsaKeyParameters pub || pub.IsPrivate)
                    throw new InvalidOperationException("Public key is not initialized.");
                
                // The unsigned form has no sign byte, so a 2048-bit modulus gives 256.
                return pub.Modulus.ToByteArrayUnsigned().Length;
            }
        }

        /// <summary>
        /// Импортирует публичный RSA-ключ из модуля и экспоненты.
        /// </summary>
        /// <param name="modulusBytes">Модуль N RSA-ключа в байтах (big-endian).</param>
        /// <param name="exponent">Публичная экспонента.</param>
        public void ImportPublicKey(byte[] modulusBytes, int exponent)
        {
            if (modulusBytes == null)
                throw new ArgumentNullException(nameof(modulusBytes));

            ValidatePublicExponent(exponent);

            // Sign 1 reads the bytes as an unsigned big-endian magnitude, so a high top bit does
            // not make N negative.
            var modulus = new BigInteger(1, modulusBytes); // знак = 1 для положительного числа
            var exp = new BigInteger(exponent.ToString());

            _publicKey = new RsaKeyParameters(false, modulus, exp);

            // Обновляем метаданные
            KeySizeInBits = modulus.BitLength;
            PublicExponent = exponent;
        }

        /// <summary>
        /// Экспортирует приватный RSA-ключ в формате компонентов CRT (BouncyCastle → BigInteger → byte[]).
        /// </summary>
        public RsaPrivateCrtComponents ExportPrivateKeyCrt()
        {
            if (_privateKey == null)
                throw new InvalidOperationException("Private key is not initialized.");

            if (_privateKey is not RsaPrivateCrtKeyParameters crtKey)
                throw new InvalidOperationException("Stored private key is not an RSA CRT key.");

            return new RsaPrivateCrtComponents
            {
                Modulus = crtKey.Modulus.ToByteArrayUnsigned(),
                PublicExponent = crtKey.PublicExponent.IntValueExact,
                PrivateExponent = crtKey.Exponent.ToByteArrayUnsigned(),
                P = crtKey.P.ToByteArrayUnsigned(),
                Q = crtKey.Q.ToByteArrayUnsigned(),
                DP = crtKey.DP.ToByteArrayUnsigned(),
                DQ = crtKey.DQ.ToByteArrayUnsigned(),
                QInv = crtKey.QInv.ToByteArrayUnsigned()
            };
        }

        /// <summary>
        /// Импортирует приватный RSA-ключ из компонентов CRT (byte[] → BigInteger → RsaPrivateCrtKeyParameters).
        /// Использует BouncyCastle-параметр для инициализации.
        /// </summary>
        public void ImportKeyFromCrtComponents(
            byte[] pBytes,
            byte[] qBytes,
            byte[] dpBytes,
            byte[] dqBytes,
            byte[] qInvBytes,
            int publicExponent = 65537)
        {
            if (pBytes == null || qBytes == null || dpBytes == null || dqBytes == null || qInvBytes == null)
                throw new ArgumentNullException();

            ValidatePublicExponent(publicExponent);

            BigInteger p = new(1, pBytes);
            BigInteger q = new(1, qBytes);
            BigInteger dp = new(1, dpBytes);
            BigInteger dq = new(1, dqBytes);
            BigInteger qInv = new(1, qInvBytes);

            var n = p.Multiply(q);
            var e = new BigInteger(publicExponent.ToString());
            var pm1 = p.Subtract(BigInteger.One);
            var qm1 = q.Subtract(BigInteger.One);
            var phi = pm1.Multiply(qm1);

            // d is derived from p, q and e as the inverse of e modulo (p-1)(q-1). dp, dq and qInv
            // are stored exactly as given.
            var d = e.ModInverse(phi);

            _privateKey = new RsaPrivateCrtKeyParameters(
                n,
                e,
                d,
                p,
                q,
                dp,
                dq,
                qInv
            );

            _publicKey = new RsaKeyParameters(false, n, e);
            KeySizeInBits = n.BitLength;
            PublicExponent = publicExponent;
        }

        /// <summary>
        /// Импортирует приватный RSA-ключ из компонентов d, e и n.
        /// </summary>
        public void ImportKeyFromDenComponents(byte[] dBytes, byte[] nBytes, int PubExp)
        {
            // Конвертируем входные данные в BigInteger (big-endian)
            var d = new BigInteger(1, dBytes);
            var e = new BigInteger(PubExp.ToString());
            var n = new BigInteger(1, nBytes);

            // Вычисляем k = d * e - 1
            var k = d.Multiply(e).Subtract(BigInteger.One);

            // Находим t и s, такие что: k = 2^t * s, где s — нечётное
            int t = 0;
            while (k.Mod(BigInteger.Two).Equals(BigInteger.Zero))
            {
                k = k.Divide(BigInteger.Two);
                t++;
            }

            // Ищем случайное base ∈ [2, n-2], такое что: gcd(base^s - 1, n) = p или q
            var rand = new SecureRandom();
            const int MaxAttempts = 10000;

            BigInteger p = null;
            BigInteger q = null;
            bool found = false;

            for (int attempt = 0; attempt < MaxAttempts && !found; attempt++)
            {
                // The random value has n's bit length and may fall outside [2, n-2]. Such values
                // are skipped, and each skip still counts as an attempt.
                var baseValue = new BigInteger(n.BitLength, rand);

                if (baseValue.CompareTo(BigInteger.One) <= 0 || baseValue.CompareTo(n.Subtract(BigInteger.One)) >= 0)
                    continue;

                var x = baseValue.ModPow(k, n);

                // When base^s is already 1 or n-1, every later square is 1, so no factor can come
                // from this base.
                if (x.Equals(BigInteger.One) || x.Equals(n.Subtract(BigInteger.One)))
                    continue;

                for (int i = 1; i <= t; i++)
                {
                    // x is a square root of x^2, and it is neither 1 nor n-1 on the first pass. So
                    // if x^2 is 1, x is a nontrivial root of 1 mod n and gcd(x-1, n) is a proper
                    // factor. Example: base 2 gives 2^5 mod 55 = 32, then 34, and 34^2 mod 55 = 1,
                    // so gcd(33, 55) = 11 and q = 5.
                    var xSquared = x.ModPow(BigInteger.Two, n);

                    if (xSquared.Equals(BigInteger.One))
                    {
                        p = x.Subtract(BigInteger.One).Gcd(n);
                        q = n.Divide(p);
                        found = true;
                        break;
                    }

                    // Reaching n-1 means the next square is 1 only by the trivial root, so this
                    // base tells nothing and the next attempt starts.
                    if (xSquared.Equals(n.Subtract(BigInteger.One)))
                        break;

                    x = xSquared;
                }
            }

            // After MaxAttempts bases without a factor the import fails, and no key fields have
            // been changed yet.
            if (!found)
                throw new InvalidOperationException("Не удалось восстановить p и q из d, e, n");

            if (p == null || q == null || p.Multiply(q).CompareTo(n) != 0)
                throw new InvalidOperationException("Некорректные p и q");

            // p may be the larger prime here. qInv is computed for whichever order was found, so
            // dp, dq and qInv stay consistent with each other.
            var dp = d.Mod(p.Subtract(BigInteger.One));
            var dq = d.Mod(q.Subtract(BigInteger.One));
            var qInv = q.ModInverse(p);

            _publicKey = new RsaKeyParameters(false, n, e);
            KeySizeInBits = n.BitLength;
            PublicExponent = PubExp;

            // Создаём приватный RSA-ключ с CRT-компонентами
            _privateKey = new RsaPrivateCrtKeyParameters(
                n, e, d, p, q, dp, dq, qInv
            );
        }

        public byte[] EncryptWithPrivateKey(
            byte[] data,
            RsaPadding padding = RsaPadding.Pkcs1)
        {
            if (_privateKey == null)
                throw new InvalidOperationException("Private key not loaded.");

            var cipher = CreateRsaEngine(padding);
            cipher.Init(true, _privateKey);

            // ProcessBlock handles exactly one block, so data must fit within the modulus minus
            // any padding overhead.
            return cipher.ProcessBlock(data, 0, data.Length);
        }

        public byte[] DecryptWithPublicKey(
            byte[] data,
            RsaPadding padding = RsaPadding.Pkcs1)
        {
            if (_publicKey == null)
                throw new InvalidOperationException("Public key not loaded.");

            var cipher = CreateRsaEngine(padding);
            cipher.Init(false, _publicKey);

            return cipher.ProcessBlock(data, 0, data.Length);
        }

        /// <summary>
        /// c^e mod n → полный блок длины ModulusLength (с padding) без unpadding.
        /// </summary>
        public static byte[] RecoverWithPublicKey(byte[] cipherBlock, byte[] modulus, int publicExponent)
        {
            ArgumentNullException.ThrowIfNull(cipherBlock);
            ArgumentNullException.ThrowIfNull(modulus);
            if (cipherBlock.Length != modulus.Length)
                throw new ArgumentException("Cipher block length must equal modulus length.");

            var key = new RsaKey();
            key.ImportPublicKey(modulus, publicExponent);
            // With no padding the engine returns the result without leading zero bytes, so it is
            // padded back to the modulus length.
            byte[] raw = key.DecryptWithPublicKey(cipherBlock, RsaPadding.None);
            return LeftPad(raw, modulus.Length);
        }

        public static byte[] RecoverWithPublicKey(byte[] cipherBlock, byte[] modulus, uint publicExponent)
        {
            // checked makes exponents above int.MaxValue throw OverflowException instead of
            // wrapping negative.
            return RecoverWithPublicKey(cipherBlock, modulus, checked((int)publicExponent));
        }

        private static byte[] LeftPad(byte[] data, int length)
        {
            // The same array is returned when no padding is needed. Only shorter input is copied
            // into a new buffer.
            if (data.Length == length)
                return data;

            if (data.Length > length)
                throw new ArgumentException(
                    $"Recovered RSA block longer than modulus ({data.Length} > {length}).");

            var padded = new byte[length];
            // Zeros go at the front because the block is big-endian. Example: 255 bytes into 256
            // puts one 0x00 first.
            System.Buffer.BlockCopy(data, 0, padded, length - data.Length, data.Length);
            return padded;
        }

        private static IAsymmetricBlockCipher CreateRsaEngine(RsaPadding padding)
        {
            // A new engine is built per call, so no cipher state is shared between calls.
            IAsymmetricBlockCipher engine = new RsaBlindedEngine();

            return padding switch
            {
                RsaPadding.Pkcs1 => new Pkcs1Encoding(engine),
                RsaPadding.OaepSha1 => new OaepEncoding(engine),
                RsaPadding.OaepSha256 =>
                    new OaepEncoding(engine, new Org.BouncyCastle.Crypto.Digests.Sha256Digest()),
                RsaPadding.None => engine,
                _ => throw new ArgumentException("Unsupported RSA padding", nameof(padding))
            };
        }
    }

    public enum RsaPadding
    {
        None,
        Pkcs1,
        OaepSha1,
        OaepSha256
    }

    public sealed class RsaPrivateCrtComponents
    {
        public byte[] Modulus { get; init; } = [];          // n
        public int PublicExponent { get; init; } = 65537;   // e
        public byte[] PrivateExponent { get; init; } = [];  // d
        public byte[] P { get; init; } = [];
        public byte[] Q { get; init; } = [];
        public byte[] DP { get; init; } = [];              // d mod (p-1)
        public byte[] DQ { get; init; } = [];              // d mod (q-1)
        public byte[] QInv { get; init; } = [];             // q^{-1} mod p
    }
}
