/*
 * Wraps a BouncyCastle RSA key pair and moves it between formats: fresh generation, PKCS#1
 * RSAPublicKey DER for the public part, and byte buffers padded to 8-byte blocks and passed to
 * DesCipher under a zmk for the private part. A key can also be rebuilt from p, q and e, or from
 * d, e and n by factoring n. Every construction path sets publicKey, but ImportPublicKeyFromDER
 * leaves privateKey null. The instance methods that read privateKey (the ZMK exports and
 * EncryptWithPrivateKey) therefore need a key built some other way. Raw RSA block operations run
 * through RsaBlindedEngine with no padding scheme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;

namespace CipherTool
{
    public class RSAKey
    {
        /// <summary>
        /// Set by every construction path; GetKeySizeInBytes, DecryptWithPublicKey and the DER
        /// export read it.
        /// </summary>
        private RsaKeyParameters publicKey;
        /// <summary>
        /// Holds the CRT form (p, q, dP, dQ, qInv), which the ZMK export relies on; null for keys
        /// built by ImportPublicKeyFromDER.
        /// </summary>
        private RsaPrivateCrtKeyParameters privateKey;

        /// <summary>
        /// pubExp is read as an unsigned big-endian integer, so { 0x01, 0x00, 0x01 } gives 65537; a
        /// size of 256 bytes asks the generator for 2048 bits.
        /// </summary>
        public RSAKey(int keySizeInBytes, byte[] pubExp)
        {
            if (keySizeInBytes < 64) // Минимум 512 бит
            {
                throw new ArgumentException("Key size must be at least 64 bytes.");
            }

            // Создаем BigInteger для публичной экспоненты
            BigInteger publicExponent = new BigInteger(1, pubExp);

            // Генерируем ключи
            GenerateKeys(keySizeInBytes * 8, publicExponent);
        }
        /// <summary>
        /// Lets the static factory methods create an empty instance and assign both fields
        /// themselves.
        /// </summary>
        private RSAKey()
        {

        }
        private void GenerateKeys(int keySizeInBits, BigInteger exponent)
        {
            var keyGen = new RsaKeyPairGenerator();
            // The value 80 is the primality-test certainty handed to the BouncyCastle generator.
            var keyGenParameters = new RsaKeyGenerationParameters(exponent, new SecureRandom(), keySizeInBits, 80);
            keyGen.Init(keyGenParameters);

            var keyPair = keyGen.GenerateKeyPair();
            publicKey = (RsaKeyParameters)keyPair.Public;
            privateKey = (RsaPrivateCrtKeyParameters)keyPair.Private;
        }
        public int GetKeySizeInBytes()
        {
            if (publicKey == null)
                throw new InvalidOperationException("Public key is not initialized.");

            // Rounds the modulus bit length up to whole bytes: 2048 bits gives (2048+7)/8 = 256,
            // and 2047 bits also gives 256.
            return (publicKey.Modulus.BitLength + 7) / 8;
        }
        /// <summary>
        /// ToByteArrayUnsigned drops any sign byte, so the .NET RSA object receives plain
        /// big-endian magnitudes. The result is a DER SEQUENCE of modulus and exponent, the same
        /// layout CreateDer builds and ImportPublicKeyFromDER reads.
        /// </summary>
        public byte[] ExportPublicKeyToDER()
        {
            RSAParameters rsaPublicKeyParams = new RSAParameters
            {
                Modulus = publicKey.Modulus.ToByteArrayUnsigned(),
                Exponent = publicKey.Exponent.ToByteArrayUnsigned()
            };


            // Создаем временный RSA объект из BouncyCastle ключа
            using (RSA rsaTemp = RSA.Create(rsaPublicKeyParams))
            {
                // Экспортируем публичный ключ в формате DER
                return rsaTemp.ExportRSAPublicKey();
            }
        }
        public static RSAKey ImportPublicKeyFromDER(byte[] derBytes)
        {
            using (RSA rsa = RSA.Create())
            {
                // Expects PKCS#1 RSAPublicKey DER; .NET throws a CryptographicException on
                // malformed input.
                rsa.ImportRSAPublicKey(derBytes, out _);
                var parameters = rsa.ExportParameters(false);

                var modulus = new BigInteger(1, parameters.Modulus);
                var exponent = new BigInteger(1, parameters.Exponent);

                var rsaPublicKeyParams = new RsaKeyParameters(false, modulus, exponent);

                RSAKey importedKey = new RSAKey();
                importedKey.publicKey = rsaPublicKeyParams;
                importedKey.privateKey = null;

                return importedKey;
            }
        }
        /// <summary>
        /// Lays out p, q, dP, dQ and qInv in that order, one padded buffer each, and encrypts the
        /// concatenation in ECB mode with PaddingMode.None. ImportPrivateKeyComponentsFromZMK
        /// splits the decrypted result back into fifths in this same order.
        /// </summary>
        public byte[] ExportPrivateKeyComponentsToZMK(byte[] zmk)
        {
            // All five values are left-padded with zeros to the byte length of the larger prime,
            // so every buffer has the same size; dP, dQ and qInv are below p or q and fit.
            int length = Math.Max(privateKey.P.ToByteArrayUnsigned().Length, privateKey.Q.ToByteArrayUnsigned().Length);
            var pBytes = BigIntegers.AsUnsignedByteArray(length, privateKey.P).ToList();
            // Appends a 0x80 marker and then zeros up to a multiple of 8. With 128-byte primes,
            // each buffer grows to 129 and then 136 bytes, giving 680 bytes in all.
            pBytes.Add(0x80);
            while (pBytes.Count % 8 != 0) pBytes.Add(0x00);
            byte[] pBuffer = pBytes.ToArray();
            var qBytes = BigIntegers.AsUnsignedByteArray(length, privateKey.Q).ToList();
            qBytes.Add(0x80);
            while (qBytes.Count % 8 != 0) qBytes.Add(0x00);
            byte[] qBuffer = qBytes.ToArray();
            var dpBytes = BigIntegers.AsUnsignedByteArray(length, privateKey.DP).ToList();
            dpBytes.Add(0x80);
            while (dpBytes.Count % 8 != 0) dpBytes.Add(0x00);
            byte[] dpBuffer = dpBytes.ToArray();
            var dqBytes = BigIntegers.AsUnsignedByteArray(length, privateKey.DQ).ToList();
            dqBytes.Add(0x80);
            while (dqBytes.Count % 8 != 0) dqBytes.Add(0x00);
            byte[] dqBuffer = dqBytes.ToArray();
            var qInvBytes = BigIntegers.AsUnsignedByteArray(length, privateKey.QInv).ToList();
            qInvBytes.Add(0x80);
            while (qInvBytes.Count % 8 != 0) qInvBytes.Add(0x00);
            byte[] qInvBuffer = qInvBytes.ToArray();

            List<byte[]> bufs = new List<byte[]>();
            bufs.Add(pBuffer);
            bufs.Add(qBuffer);
            bufs.Add(dpBuffer);
            bufs.Add(dqBuffer);
            bufs.Add(qInvBuffer);

            return DesCipher.Encrypt_3DES(CombineBuffers(bufs), zmk, CipherMode.ECB, PaddingMode.None);
        }
        /// <summary>
        /// Pads d with the same 0x80-then-zeros scheme. Its length follows d's own byte count
        /// rather than a fixed component size.
        /// </summary>
        public byte[] ExportPrivateExponentToZMK(byte[] zmk)
        {
            var expBytes = privateKey.Exponent.ToByteArrayUnsigned().ToList();
            expBytes.Add(0x80);
            while (expBytes.Count % 8 != 0) expBytes.Add(0x00);

            return DesCipher.Encrypt_3DES(expBytes.ToArray(), zmk, CipherMode.ECB, PaddingMode.None);
        }
        public static RSAKey ImportPrivateKeyComponentsFromZMK(byte[] encryptedComponents, byte[] zmk, byte[] exponentBytes)
        {
            var decrypted = DesCipher.Decrypt_3DES(encryptedComponents, zmk, CipherMode.ECB, PaddingMode.None);
            // The buffer must split into five equal components, for example 680 bytes into five
            // segments of 136.
            if (decrypted.Length % 5 != 0) throw new Exception("Wrong Lenght CRT under ZMK");
            List<byte> p = new List<byte>();
            List<byte> q = new List<byte>();
            List<byte> dp = new List<byte>();
            List<byte> dq = new List<byte>();
            List<byte> qInv = new List<byte>();
            // Copies bytes position by position from all five segments in parallel. It stops at
            // the first offset where every segment shows 0x80 followed by 0x00, which is the
            // marker written at the export step. In the 136-byte example, that offset is 128.
            for (int i = 0; i < decrypted.Length / 5; i++)
            {
                if ((decrypted[i + 0 * (decrypted.Length / 5)] == 0x80 && decrypted[i + 0 * (decrypted.Length / 5) + 1] == 0x00) &&
                    (decrypted[i + 1 * (decrypted.Length / 5)] == 0x80 && decrypted[i + 1 * (decrypted.Length / 5) + 1] == 0x00) &&
                    (decrypted[i + 2 * (decrypted.Length / 5)] == 0x80 && decrypted[i + 2 * (decrypted.Length / 5) + 1] == 0x00) &&
                    (decrypted[i + 3 * (decrypted.Length / 5)] == 0x80 && decrypted[i + 3 * (decrypted.Length / 5) + 1] == 0x00) &&
                    (decrypted[i + 4 * (decrypted.Length / 5)] == 0x80 && decrypted[i + 4 * (decrypted.Length / 5) + 1] == 0x00))
                {
                    break;
                }
                p.Add(decrypted[i + 0 * (decrypted.Length / 5)]);
                q.Add(decrypted[i + 1 * (decrypted.Length / 5)]);
                dp.Add(decrypted[i + 2 * (decrypted.Length / 5)]);
                dq.Add(decrypted[i + 3 * (decrypted.Length / 5)]);
                qInv.Add(decrypted[i + 4 * (decrypted.Length / 5)]);
            }
            // Only p and q are passed on; ReconstructFromPQE recomputes n, d, dP, dQ and qInv from
            // them and exponentBytes.
            return ReconstructFromPQE(p.ToArray(), q.ToArray(), exponentBytes);
        }
        // Функция шифрования с секретным ключом
        public byte[] EncryptWithPrivateKey(byte[] data)
        {
            // Используем движок RSA
            var signer = new RsaBlindedEngine(); // RsaBlindedEngine это стандартный класс для RSA
            // The engine treats data as an unsigned integer and applies no padding.
            signer.Init(true, privateKey); // true для шифрования, используя закрытый ключ

            // Шифруем данные
            return signer.ProcessBlock(data, 0, data.Length);
        }

        // Функция расшифрования с открытым ключом
        public byte[] DecryptWithPublicKey(byte[] data)
        {
            var signer = new RsaBlindedEngine(); // Блочный движок RSA с поддержкой "слепила"
            signer.Init(false, publicKey); // false для расшифровки, используя открытый ключ

            // Приведение данных по модулю N (если данные >= N, то результат будет некорректным)
            var modulus = publicKey.Modulus;
            // Leading zero bytes are lost in the round trip through BigInteger, so the block
            // handed to the engine can be shorter than data.
            var adjustedData = new BigInteger(1, data).Mod(modulus).ToByteArrayUnsigned();

            // Расшифровываем данные
            return signer.ProcessBlock(adjustedData, 0, adjustedData.Length);
        }
        /// <summary>
        /// Concatenates the buffers in list order with no separators or lengths.
        /// </summary>
        private byte[] CombineBuffers(List<byte[]> buffers)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (var buffer in buffers)
                {
                    ms.Write(buffer, 0, buffer.Length);
                }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Builds SEQUENCE { INTEGER n, INTEGER e }. For a 256-byte modulus with its top bit set
        /// and e = 01 00 01, the integers take 261 and 5 bytes, so the header is 30 82 01 0A, since
        /// 266 = 0x010A.
        /// </summary>
        public static byte[] CreateDer(byte[] rsaPubKey, byte[] exp)
        {
            // Кодируем компоненты в ASN.1
            byte[] nDer = EncodeAsn1Integer(rsaPubKey);
            byte[] eDer = EncodeAsn1Integer(exp);
            // Формируем SEQUENCE
            return EncodeAsn1Sequence(nDer, eDer);
        }

        private static byte[] EncodeAsn1Integer(byte[] data)
        {
            // Если старший бит установлен, добавляем ведущий ноль
            byte[] buffer;
            // A set high bit would read as negative in DER, so a 0x00 is prepended. An empty array
            // throws at data[0].
            if ((data[0] & 0x80) != 0)
            {
                buffer = new byte[data.Length + 1];
                buffer[0] = 0x00;
                Array.Copy(data, 0, buffer, 1, data.Length);
            }
            else
            {
                buffer = data;
            }

            // Длина значения
            byte[] lengthBytes = EncodeAsn1Length(buffer.Length);

            // Итоговый массив: Тэг (0x02) + Длина + Данные
            List<byte> result = new List<byte>(1 + lengthBytes.Length + buffer.Length);
            result.Add(0x02);  // Тэг для INTEGER
            result.AddRange(lengthBytes);
            result.AddRange(buffer);

            return result.ToArray();
        }

        private static byte[] EncodeAsn1Sequence(params byte[][] items)
        {
            List<byte> contents = new List<byte>();
            foreach (var item in items)
            {
                contents.AddRange(item);
            }

            // Формируем длину всего содержимого
            List<byte> sequence = new List<byte>();
            sequence.Add(0x30); // Тэг для SEQUENCE
            sequence.AddRange(EncodeAsn1Length(contents.Count));
            sequence.AddRange(contents);

            return sequence.ToArray();
        }

        /// <summary>
        /// Follows DER length rules: 100 encodes as 0x64, 200 as 0x81 0xC8, and 257 as 0x82 0x01
        /// 0x01.
        /// </summary>
        private static byte[] EncodeAsn1Length(int length)
        {
            if (length < 0x80)
            {
                return new byte[] { (byte)length }; // Короткая форма
            }
            else if (length <= 0xFF)
            {
                return new byte[] { 0x81, (byte)length };
            }
            else if (length <= 0xFFFF)
            {
                return new byte[] { 0x82, (byte)(length >> 8), (byte)(length & 0xFF) };
            }
            else
            {
                // Для больших структур (>64 КБ)
                throw new ArgumentException("Length too large.");
            }
        }
        /// <summary>
        /// All inputs are unsigned big-endian. BouncyCastle's ModInverse throws if e shares a
        /// factor with (p-1)(q-1).
        /// </summary>
        public static RSAKey ReconstructFromPQE(byte[] pBytes, byte[] qBytes,byte[] pubExp)
        {
            // Преобразуем байты в BigInteger
            BigInteger p = new BigInteger(1, pBytes);
            BigInteger q = new BigInteger(1, qBytes);
            BigInteger publicExponent = new BigInteger(1, pubExp);

            // Вычисляем n = p * q
            BigInteger n = p.Multiply(q);

            // Вычисляем φ(n) = (p - 1) * (q - 1)
            BigInteger phiN = p.Subtract(BigInteger.One).Multiply(q.Subtract(BigInteger.One));

            // Вычисляем d = e^(-1) mod φ(n)
            BigInteger d = publicExponent.ModInverse(phiN);

            // Вычисляем dP = d mod (p - 1), dQ = d mod (q - 1)
            BigInteger dP = d.Remainder(p.Subtract(BigInteger.One));
            // Remainder and Mod agree here because d and the divisors are positive.
            BigInteger dQ = d.Remainder(q.Subtract(BigInteger.One));

            // Вычисляем qInv = q^(-1) mod p
            BigInteger qInv = q.ModInverse(p);

            // Создаём публичный ключ
            var publicKey = new RsaKeyParameters(false, n, publicExponent);

            // Создаём приватный ключ с CRT
            var privateKey = new RsaPrivateCrtKeyParameters(
                n,              // Modulus
                publicExponent, // Public exponent
                d,              // Private exponent
                p,              // P
                q,              // Q
                dP,             // DP
                dQ,             // DQ
                qInv            // QInv
            );

            // Возвращаем новый объект RSAKey с восстановленными ключами
            return new RSAKey
            {
                publicKey = publicKey,
                privateKey = privateKey
            };
        }

        /// <summary>
        /// Recovers p and q from d, e and n. It writes ed - 1 as r·2^s with r odd, then searches
        /// for a square root of 1 mod n other than ±1. Such a root x yields a factor as gcd(x - 1,
        /// n).
        /// </summary>
        public static RSAKey ReconstructFromDEN(byte[] dBytes, byte[] nBytes, byte[] PubExp)
        {
            BigInteger d = new BigInteger(1, dBytes);
            BigInteger publicExponent = new BigInteger(1, PubExp);
            BigInteger n = new BigInteger(1, nBytes);
            // Example: n = 33, e = 3, d = 7 gives 20, which the loop below reduces to r = 5, s =
            // 2.
            BigInteger r = d.Multiply(publicExponent).Subtract(BigInteger.One);

            // Делим r на 2, пока не получим нечетное число.
            int s = 0;
            while (r.Mod(BigInteger.Two).Equals(BigInteger.Zero))
            {
                r = r.Divide(BigInteger.Two);
                s++;
            }

            // Генерация случайного числа g и нахождение делителей n.
            var random = new SecureRandom();
            BigInteger p = null, q = null;

            for (int i = 0; i < 100; i++)
            {
                // Draws a random value below 2^bitLength(n); only values strictly between 1 and
                // n-1 are used, and up to 100 draws are tried.
                BigInteger g = new BigInteger(n.BitLength, random);
                if (g.CompareTo(BigInteger.One) > 0 && g.CompareTo(n.Subtract(BigInteger.One)) < 0)
                {
                    BigInteger x = g.ModPow(r, n);
                    // A start of ±1 cannot reach a nontrivial root, so it is skipped. With n = 33,
                    // g = 4 gives x = 1 and is skipped, while g = 5 gives x = 23.
                    if (!x.Equals(BigInteger.One) && !x.Equals(n.Subtract(BigInteger.One)))
                    {
                        for (int j = 1; j <= s; j++)
                        {
                            BigInteger y = x.ModPow(BigInteger.Two, n);
                            // Reaching 1 from an x that was not ±1 means x is a nontrivial square
                            // root. In the example, 23² = 529 ≡ 1 mod 33.
                            if (y.Equals(BigInteger.One))
                            {
                                // gcd(23 - 1, 33) = 11, so p = 11 and q = 3. Either prime may end
                                // up as p.
                                p = x.Subtract(BigInteger.One).Gcd(n);
                                q = n.Divide(p);
                                break;
                            }
                            else if (y.Equals(n.Subtract(BigInteger.One)))
                            {
                                // Reaching n-1 means further squaring only gives 1, so this g is
                                // abandoned.
                                break;
                            }
                            x = y;
                        }
                    }
                }
                if (p != null) break;
            }

            // All 100 draws failed to find a factor.
            if (p == null)
            {
                throw new Exception("Не удалось восстановить p и q из d, e, n");
            }

            if (p == null || q == null || p.Multiply(q).CompareTo(n) != 0)
            {
                throw new Exception("Некорректные p и q");
            }

            // Вычисление  qInv.
            BigInteger dP = d.Mod(p.Subtract(BigInteger.One));
            BigInteger dQ = d.Mod(q.Subtract(BigInteger.One));
            // Computed for whichever prime landed in q; in the example, 3⁻¹ mod 11 = 4.
            BigInteger qInv = q.ModInverse(p);

            // Создаем параметры ключей.
            var publicKey = new RsaKeyParameters(false, n, publicExponent);
            var privateKey = new RsaPrivateCrtKeyParameters(n, publicExponent, d, p, q, dP, dQ, qInv);

            return new RSAKey
            {
                publicKey = publicKey,
                privateKey = privateKey
            };
        }
    }
}
