/*
 * Writes an animated GIF to a stream the caller keeps. The constructor writes the header, a global
 * colour table and an endless-loop extension, and each Add appends one frame with its delay as
 * LZW-compressed data. Dispose writes only the trailer and leaves the stream open.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyroVia
{
    // GIF89a を一コマずつストリームに書く
    internal class GifWriter : IDisposable
    {
        private readonly Stream s;
        private readonly int w, h, bits;
        public GifWriter(Stream s, int w, int h, int[] pal)
        {
            this.s = s; this.w = w; this.h = h;
            // Takes the smallest bits of at least 1 with 2^bits at least the colour count; 3
            // colours give 2 bits, a table of 4 padded with black.
            bits = 1;
            while (1 << bits < pal.Length) bits++;
            Put(0x47, 0x49, 0x46, 0x38, 0x39, 0x61, w, w >> 8, h, h >> 8, 0xf0 | bits - 1, 0, 0);
            for (int i = 0; i < 1 << bits; i++) { int c = i < pal.Length ? pal[i] : 0; Put(c >> 16, c >> 8, c); }
            // NETSCAPE2.0 application extension: loop forever.
            Put(0x21, 0xff, 11, 0x4e, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2e, 0x30, 3, 1, 0, 0, 0);
        }

        private void Put(params int[] b) { foreach (var x in b) s.WriteByte((byte)x); }

        public void Add(byte[] px, int delay)
        {
            int min = Math.Max(2, bits);
            Put(0x21, 0xf9, 4, 0, delay, delay >> 8, 0, 0, 0x2c, 0, 0, 0, 0, w, w >> 8, h, h >> 8, 0, min);
            var blk = new byte[256];
            // Codes go into acc least-significant bit first. blk[0] is kept for the sub-block
            // length, and a block is written each time 255 data bytes fill it.
            int clear = 1 << min, size = min + 1, next = clear + 2, acc = 0, nb = 0, n = 0;
            var dict = new Dictionary<int, int>();
            Action<int> code = c =>
            {
                acc |= c << nb; nb += size;
                for (; nb >= 8; acc >>= 8, nb -= 8)
                {
                    blk[++n] = (byte)acc;
                    if (n == 255) { blk[0] = 255; s.Write(blk, 0, 256); n = 0; }
                }
            };
            code(clear);
            int cur = px[0];
            for (int i = 1; i < px.Length; i++)
            {
                // The key joins the current prefix code with the next pixel byte.
                int k = cur << 8 | px[i], v;
                if (dict.TryGetValue(k, out v)) { cur = v; continue; }
                code(cur);
                dict[k] = next++;
                // With min 8, assigning code 512 makes next 513, so size rises to 10.
                if (next > 1 << size) size++;
                // The table is started afresh before it passes the 4096 codes that 12 bits hold.
                if (next == 4096) { code(clear); dict.Clear(); next = clear + 2; size = min + 1; }
                cur = px[i];
            }
            code(cur);
            // The decoder adds an entry for the last code too, which can widen the end code.
            if (next == 1 << size) size++;
            code(clear + 1);
            // The leftover bits, the short last sub-block and the zero-length block end the
            // frame's data.
            if (nb > 0) blk[++n] = (byte)acc;
            if (n > 0) { blk[0] = (byte)n; s.Write(blk, 0, n + 1); }
            s.WriteByte(0);
        }

        public void Dispose() { s.WriteByte(0x3b); }
    }
}
