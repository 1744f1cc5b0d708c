using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;

namespace ECUtilLib
{
    /// <summary>
    /// Helpers shared by the links, the instruments and the experiments.
    /// </summary>
    public static class Utils
    {
        // Latin-1 maps every byte to the char of the same code and back, so binary frames survive.
        private static readonly Encoding ByteEncoding = Encoding.GetEncoding(28591);

        public static DialogResult Message(string text)
        {
            return MessageBox.Show(text);
        }

        public static DialogResult Message(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, string.Empty, buttons, icon);
        }

        /// <summary>
        /// Index of the first occurrence of pattern in data, or -1.
        /// </summary>
        public static int SearchBytePattern(byte[] pattern, byte[] data)
        {
            int maxLoop = data.Length - pattern.Length;
            for (int x = 0; x <= maxLoop; x++)
            {
                int y = 0;
                while (y < pattern.Length && data[x + y] == pattern[y])
                {
                    y++;
                }
                if (y == pattern.Length)
                {
                    return x;
                }
            }
            return -1;
        }

        public static string GetString(byte[] data)
        {
            return ByteEncoding.GetString(data);
        }

        public static string GetString(byte[] data, int index, int count)
        {
            return ByteEncoding.GetString(data, index, count);
        }

        public static byte[] GetBytes(string text)
        {
            return ByteEncoding.GetBytes(text);
        }

        /// <summary>
        /// Copies a serializable object graph through the BinaryFormatter.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, obj);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        public static bool IsModified(object oldValue, object newValue)
        {
            return !Equals(oldValue, newValue);
        }

        public static bool DoubleEqual(double a, double b)
        {
            return Math.Abs(a - b) < 1e-9;
        }

        public static int getRoundValue(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns the exponent of the largest power of two not above n and puts that power in
        /// power (0 when n is below 1). For 20 it returns 4 with power 16.
        /// </summary>
        public static int getPowerOfTwo(int n, ref int power)
        {
            int exponent = 0;
            while (exponent < 30 && (1 << (exponent + 1)) <= n)
            {
                exponent++;
            }
            power = (n >= 1) ? (1 << exponent) : 0;
            return exponent;
        }

        /// <summary>
        /// Prime factors of n in ascending order, each as (prime, exponent).
        /// </summary>
        public static List<Pair> getPrimeFactors(int n)
        {
            List<Pair> factors = new List<Pair>();
            for (int p = 2; (long)p * p <= n; p++)
            {
                if (n % p == 0)
                {
                    Pair pair = new Pair(p, 0);
                    while (n % p == 0)
                    {
                        n /= p;
                        pair.value++;
                    }
                    factors.Add(pair);
                }
            }
            if (n > 1)
            {
                factors.Add(new Pair(n, 1));
            }
            return factors;
        }

        public static string ExceptBlanks(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }

    public class Pair
    {
        public int key;
        public int value;

        public Pair(int key, int value)
        {
            this.key = key;
            this.value = value;
        }
    }

    public static class CUtilities
    {
        public static bool IsPrintable(char c)
        {
            return c >= ' ' && c < (char)0x7F;
        }
    }

    public class CDummyDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class CommonPoolSettings
    {
        public static readonly CommonPoolSettings Instance = new CommonPoolSettings();

        public int CurrentClassSerializationVersion { get; set; } = 1;
    }

    /// <summary>
    /// Normal (Gaussian) numbers with mean 0 and deviation 1, by the Box-Muller transform.
    /// </summary>
    public class CRandomGenerator
    {
        private readonly Random _random = new Random();
        private bool _hasSpare;
        private double _spare;

        public double GetNormal()
        {
            if (_hasSpare)
            {
                _hasSpare = false;
                return _spare;
            }
            double u1 = 1.0 - _random.NextDouble();
            double u2 = _random.NextDouble();
            double r = Math.Sqrt(-2.0 * Math.Log(u1));
            _spare = r * Math.Sin(2.0 * Math.PI * u2);
            _hasSpare = true;
            return r * Math.Cos(2.0 * Math.PI * u2);
        }
    }
}

namespace ECUtilLib.EditClasses
{
    // Only imported by the plug-ins; nothing in it is used.
    internal static class EditClassesNamespace
    {
    }
}

namespace ECUtilLib.EditClasses.ExptModifiedValue
{
    internal static class ExptModifiedValueNamespace
    {
    }
}
