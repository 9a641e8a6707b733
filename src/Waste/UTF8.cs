using System;
using System.Text;

namespace Waste
{
    /// <summary>
    /// UTF-8 decoding from native buffers. Invalid bytes become U+FFFD, so a buffer never yields
    /// more chars than it has bytes.
    /// </summary>
    public static unsafe class UTF8
    {
        private static readonly Encoding mEncoding = new UTF8Encoding(false, false);

        public static String GetString(byte* p, Int32 byteCount)
        {
            if (p == null || byteCount <= 0)
                return String.Empty;
            return mEncoding.GetString(p, byteCount);
        }

        public static String GetString(IntPtr p, Int32 byteCount)
        {
            return GetString((byte*)p.ToPointer(), byteCount);
        }

        public static String Utf8ToString(Byte[] bytes)
        {
            if (bytes == null)
                return null;
            return mEncoding.GetString(bytes);
        }

        /// <summary>
        /// Decodes srcCount bytes into dst and returns the number of chars written. Decoding stops
        /// at dstCapacity chars.
        /// </summary>
        public static Int32 Decode(char* dst, Int32 dstCapacity, byte* src, Int32 srcCount)
        {
            if (dst == null || src == null || srcCount <= 0 || dstCapacity <= 0)
                return 0;

            Decoder decoder = mEncoding.GetDecoder();
            Int32 bytesUsed, charsUsed;
            Boolean completed;
            decoder.Convert(src, srcCount, dst, dstCapacity, true, out bytesUsed, out charsUsed, out completed);
            return charsUsed;
        }

        /// <summary>
        /// Decodes into a zero-terminated buffer from NativeMemory.Alloc; the caller frees it with
        /// NativeMemory.Free.
        /// </summary>
        public static char* GetNativeChars(byte* src, Int32 byteCount, out Int32 charCount)
        {
            if (byteCount < 0)
                byteCount = 0;

            char* p = (char*)NativeMemory.Alloc((byteCount + 1) * 2, NativeMemoryType.AssetBundle);
            charCount = Decode(p, byteCount, src, byteCount);
            p[charCount] = '\0';
            return p;
        }
    }
}
