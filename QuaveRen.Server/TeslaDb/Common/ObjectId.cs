/*
 * Makes and compares 12-byte ids shown as lowercase hex. NewId builds each id from the current UTC
 * seconds, five random bytes fixed per process and a shared counter. TryParse reads the same
 * 24-digit text back. Equality and hashing both work on the text from ToString.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TeslaDb.Common
{
    /// <summary>
    /// A 12-byte identifier written as 24 hexadecimal digits: 4 bytes of seconds since 1970, 5 bytes
    /// of process-random data and a 3-byte counter. The engine gives new documents ids of this form.
    /// </summary>
    [Serializable]
    public struct ObjectId : IEquatable<ObjectId>
    {
        /// <summary>
        /// Drawn once per process, so every id made here has the same bytes 4 to 8.
        /// </summary>
        private static readonly byte[] Random5 = CreateRandom();
        /// <summary>
        /// Shared by all threads; NewId keeps only its low 24 bits.
        /// </summary>
        private static int _counter = new Random().Next(0xFFFFFF);

        private readonly byte[] _bytes;

        private ObjectId(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static ObjectId NewId()
        {
            var bytes = new byte[12];
            // Seconds are cut to a whole uint and stored big-endian in bytes 0 to 3, so ids made
            // in later seconds sort after earlier ones as text; for 0x5F000000 seconds the bytes
            // are 5F 00 00 00.
            var seconds = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            bytes[0] = (byte)(seconds >> 24); bytes[1] = (byte)(seconds >> 16); bytes[2] = (byte)(seconds >> 8); bytes[3] = (byte)seconds;
            Buffer.BlockCopy(Random5, 0, bytes, 4, 5);
            // Interlocked keeps concurrent callers from getting the same value; the mask wraps it,
            // so 0xFFFFFF + 1 gives 0.
            var counter = Interlocked.Increment(ref _counter) & 0xFFFFFF;
            bytes[9] = (byte)(counter >> 16); bytes[10] = (byte)(counter >> 8); bytes[11] = (byte)counter;
            return new ObjectId(bytes);
        }

        public static bool TryParse(string value, out ObjectId objectId)
        {
            objectId = default(ObjectId);
            // Each byte takes two characters, so any length other than 24 fails at once.
            if (value == null || value.Length != 24) return false;
            var bytes = new byte[12];
            for (var i = 0; i < 12; i++)
            {
                if (!byte.TryParse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    return false;
            }
            objectId = new ObjectId(bytes);
            return true;
        }

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);

        /// <summary>
        /// Because ToString lowercases, ids parsed from upper- and lowercase text of the same
        /// digits compare equal.
        /// </summary>
        public bool Equals(ObjectId other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => _bytes == null ? new string('0', 24) : BitConverter.ToString(_bytes).Replace("-", string.Empty).ToLowerInvariant();

        private static byte[] CreateRandom()
        {
            var bytes = new byte[5];
            new Random().NextBytes(bytes);
            return bytes;
        }
    }
}
