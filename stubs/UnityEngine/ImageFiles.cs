// Stand-in for the engine's image encoders and decoders (the engine is not here): writes valid PNG and
// baseline JPEG files of a blank image of a given size (PNG: all pixels zero; JPEG: greyscale black), and
// reads the size from a PNG or JPEG header so that image files in data/ load as blank textures of their size.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static partial class ImageFiles
    {
        static uint[] crcTable;

        public static byte[] EncodePng(int width, int height, bool alpha)
        {
            int rowBytes = width * (alpha ? 4 : 3) + 1;     // filter byte 0, then zero pixels
            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                    z.Write(row, 0, rowBytes);
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            byte[] ihdr = new byte[13];
            PutBE(ihdr, 0, width);
            PutBE(ihdr, 4, height);
            ihdr[8] = 8;                        // bit depth
            ihdr[9] = (byte)(alpha ? 6 : 2);    // truecolour with or without alpha
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>One greyscale component, 8x8 blocks each holding only a DC value: the first block's
        /// is black (-1024), the rest repeat it (difference 0), and every block ends at once (EOB).</summary>
        public static byte[] EncodeJpg(int width, int height)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0xFF); s.WriteByte(0xD8);                                   // SOI
            byte[] dqt = new byte[65];                                              // table 0, all ones
            for (int i = 1; i < 65; i++) dqt[i] = 1;
            WriteSegment(s, 0xDB, dqt);
            WriteSegment(s, 0xC0, new byte[] { 8, (byte)(height >> 8), (byte)height,
                (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0 });                  // SOF0
            byte[] dc = new byte[19];                                               // DC 0: "0" -> 0, "10" -> 11
            dc[0] = 0x00; dc[1] = 1; dc[2] = 1; dc[17] = 0; dc[18] = 11;
            WriteSegment(s, 0xC4, dc);
            byte[] ac = new byte[18];                                               // AC 0: "0" -> EOB
            ac[0] = 0x10; ac[1] = 1; ac[17] = 0;
            WriteSegment(s, 0xC4, ac);
            WriteSegment(s, 0xDA, new byte[] { 1, 1, 0x00, 0, 63, 0 });             // SOS

            long blocks = (long)((width + 7) / 8) * ((height + 7) / 8);
            int acc = 0, nbits = 0;
            Action<int, int> put = (bits, count) =>
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((bits >> i) & 1);
                    if (++nbits == 8)
                    {
                        s.WriteByte((byte)acc);
                        if (acc == 0xFF) s.WriteByte(0);
                        acc = 0;
                        nbits = 0;
                    }
                }
            };
            put(0b10, 2);               // DC category 11
            put(1023, 11);              // -1024 in the category's ones'-complement form
            put(0, 1);                  // EOB
            for (long b = 1; b < blocks; b++)
                put(0, 2);              // DC difference 0, EOB
            if (nbits > 0)
                put((1 << (8 - nbits)) - 1, 8 - nbits);
            s.WriteByte(0xFF); s.WriteByte(0xD9);                                   // EOI
            return s.ToArray();
        }

        /// <summary>The pixel size in a PNG (IHDR) or JPEG (SOFn) header; false for other data.</summary>
        public static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = GetBE(data, 16);
                height = GetBE(data, 20);
                return width > 0 && height > 0;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                return false;
            int p = 2;
            while (p + 4 <= data.Length && data[p] == 0xFF)
            {
                int marker = data[p + 1];
                int len = (data[p + 2] << 8) | data[p + 3];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof && p + 9 <= data.Length)
                {
                    height = (data[p + 5] << 8) | data[p + 6];
                    width = (data[p + 7] << 8) | data[p + 8];
                    return width > 0 && height > 0;
                }
                p += 2 + len;
            }
            return false;
        }

        static void WriteSegment(Stream s, int marker, byte[] body)
        {
            s.WriteByte(0xFF);
            s.WriteByte((byte)marker);
            s.WriteByte((byte)((body.Length + 2) >> 8));
            s.WriteByte((byte)(body.Length + 2));
            s.Write(body, 0, body.Length);
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] head = new byte[8];
            PutBE(head, 0, body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, body, 0, body.Length) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            PutBE(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        internal static uint Crc(uint crc, byte[] data, int offset, int count)
        {
            if (crcTable == null)
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = offset; i < offset + count; i++)
                crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void PutBE(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static int GetBE(byte[] b, int at)
        {
            return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        }
    }
}
