using System;
using System.Collections.Generic;
using System.Linq;

namespace SyroVia
{
    // 色数を減らした GIF 用パレット
    internal static class Palette
    {
        /// <summary>
        /// Median cut: the box of sampled pixels whose widest channel spans most is split at its
        /// median along that channel until there are max boxes; each box gives its mean colour.
        /// </summary>
        public static int[] Build(int[] rgb, int max)
        {
            var d = rgb.Distinct().ToArray();
            if (d.Length <= max) return d;
            var boxes = new List<Tuple<int[], int, int>> { Box(rgb) };
            while (boxes.Count < max)
            {
                var b = boxes.OrderByDescending(x => x.Item2).First();
                if (b.Item2 == 0) break;
                var s = b.Item1.ToArray();
                Array.Sort(s.Select(c => c >> b.Item3 & 255).ToArray(), s);
                boxes.Remove(b);
                boxes.Add(Box(s.Take(s.Length / 2).ToArray()));
                boxes.Add(Box(s.Skip(s.Length / 2).ToArray()));
            }
            return boxes.Select(b => Enumerable.Range(0, 3).Sum(k => (int)Math.Round(b.Item1.Average(c => c >> k * 8 & 255)) << k * 8)).ToArray();
        }

        // A box with the span of its widest channel and that channel's shift.
        private static Tuple<int[], int, int> Box(int[] c)
        {
            return Enumerable.Range(0, 3).Select(k => Tuple.Create(c, c.Max(p => p >> k * 8 & 255) - c.Min(p => p >> k * 8 & 255), k * 8)).OrderByDescending(t => t.Item2).First();
        }

        /// <summary>
        /// Maps a pixel to its nearest palette entry. Each colour is searched for once and then
        /// kept, one byte per 24-bit colour holding index + 1, which fits because max is at most
        /// 255.
        /// </summary>
        public static Func<int, byte> Mapper(int[] pal, int max)
        {
            var memo = new byte[1 << 24];
            return p =>
            {
                p &= 0xffffff;
                if (memo[p] > 0) return (byte)(memo[p] - 1);
                int best = 0, bd = int.MaxValue;
                for (int i = 0; i < Math.Min(pal.Length, max); i++)
                {
                    int dr = (p >> 16 & 255) - (pal[i] >> 16 & 255), dg = (p >> 8 & 255) - (pal[i] >> 8 & 255), db = (p & 255) - (pal[i] & 255);
                    int dd = dr * dr + dg * dg + db * db;
                    if (dd < bd) { bd = dd; best = i; }
                }
                memo[p] = (byte)(best + 1);
                return (byte)best;
            };
        }
    }
}
