using System;
using System.Security.Cryptography;

namespace CipherTool
{
    public static class RandomBytes
    {
        /// <summary>
        /// Генерирует массив случайных байтов заданной длины.
        /// <para>
        /// Метод использует класс <see cref="System.Security.Cryptography.RandomNumberGenerator"/>, что обеспечивает максимальную криптографическую стойкость для генерации случайных данных
        /// </para>
        /// </summary>
        /// <param name="length">Длина генерируемого массива в байтах. Должна быть неотрицательным целым числом.</param>
        /// <returns>Массив случайных байтов длиной равной <paramref name="length"/>.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Вызывается, если <paramref name="length"/> меньше нуля.</exception>
        public static byte[] GetRandom(int length)
        {
            // A negative length throws before any allocation.
            ArgumentOutOfRangeException.ThrowIfNegative(length, nameof(length));

            byte[] result = new byte[length];
            // A zero length returns an empty array without calling the generator.
            if (length > 0)
            {
                RandomNumberGenerator.Fill(result);
            }

            return result;
        }
    }
}
