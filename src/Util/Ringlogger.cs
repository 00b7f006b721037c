using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EldeTra.Util
{
    /// <summary>
    /// Reads the ring log that the WireGuard tunnel service writes: a little-endian header of the
    /// magic and the count of lines ever written, then 2048 slots of 512 bytes, each a timestamp in
    /// nanoseconds since 1970 and NUL-ended UTF-8 text. Line n sits in slot n % 2048.
    /// </summary>
    public class Ringlogger
    {
        private const uint Magic = 0xbadbabe;
        private const int MaxLines = 2048;
        private const int LineBytes = 512;
        private const int HeaderBytes = 8;

        public const uint CursorAll = uint.MaxValue;

        public struct UnixTimestamp
        {
            public readonly long Nanoseconds;

            public UnixTimestamp(long nanoseconds)
            {
                Nanoseconds = nanoseconds;
            }
        }

        private readonly string file;

        /// <summary>
        /// The tag names the writer of new lines; this reader only follows the file.
        /// </summary>
        public Ringlogger(string file, string tag)
        {
            this.file = file;
        }

        /// <summary>
        /// Texts of the lines after the cursor (every line held for CursorAll) stamped after
        /// since, oldest first. The cursor becomes the count of lines written.
        /// </summary>
        public List<string> FollowOverTimeFromCursor(ref uint cursor, UnixTimestamp since)
        {
            var lines = new List<string>();
            byte[] data;
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    data = new byte[Math.Min(stream.Length, HeaderBytes + MaxLines * LineBytes)];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n == 0) break;
                        read += n;
                    }
                }
            }
            catch (IOException)
            {
                return lines;
            }

            if (data.Length < HeaderBytes || BitConverter.ToUInt32(data, 0) != Magic)
            {
                return lines;
            }

            uint count = BitConverter.ToUInt32(data, 4);
            uint start = (cursor == CursorAll) ? 0 : cursor;
            if (count - start > MaxLines)
            {
                start = count > MaxLines ? count - MaxLines : 0;
            }

            for (uint i = start; i != count; i++)
            {
                int offset = HeaderBytes + (int)(i % MaxLines) * LineBytes;
                if (offset + LineBytes > data.Length)
                {
                    continue;
                }
                long stamp = BitConverter.ToInt64(data, offset);
                if (stamp <= since.Nanoseconds)
                {
                    continue;
                }
                int textStart = offset + 8;
                int end = Array.IndexOf(data, (byte)0, textStart, LineBytes - 8);
                if (end < 0) end = textStart + LineBytes - 8;
                lines.Add(Encoding.UTF8.GetString(data, textStart, end - textStart));
            }

            cursor = count;
            return lines;
        }
    }
}
