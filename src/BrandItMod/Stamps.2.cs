/*
 * Loads a zlib-compressed set of square grayscale masks and samples them with bilinear filtering;
 * Read must fill Size, Names and Masks before Sample is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrandItMod
{
    /// <summary>Mask images in a library file: 'BIS1' [count][size] then name+bytes per mask (a small image each).</summary>
    internal sealed class Stamps
    {
        public int Size;
        public readonly List<string> Names = new List<string>();
        public readonly List<byte[]> Masks = new List<byte[]>();

        public static Stamps Read(Stream s)
        {
            var r = new BinaryReader(new ZLibStream(s, CompressionMode.Decompress));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "BIS1") throw new InvalidDataException("not a stamp set");
            var o = new Stamps();
            int n = r.ReadInt32(); o.Size = r.ReadInt32();
            // Each entry is an int32 byte length, that many UTF-8 name bytes, then Size*Size mask
            // bytes in row-major order.
            for (int i = 0; i < n; i++) { o.Names.Add(Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))); o.Masks.Add(r.ReadBytes(o.Size * o.Size)); }
            return o;
        }

        /// <summary>A mask at (u,v) in 0..1, bilinear, 0..1 opacity.</summary>
        public float Sample(int i, float u, float v)
        {
            byte[] m = Masks[i];
            // Pixels outside the mask read as 0, so edges fade to transparent.
            Func<int, int, float> at = (px, py) => px < 0 || py < 0 || px >= Size || py >= Size ? 0f : m[py * Size + px] / 255f;
            // The half-pixel shift centres samples on pixels: with Size 4 and u 0.5, x is 1.5, so
            // pixels 1 and 2 blend equally.
            float x = u * Size - 0.5f, y = v * Size - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float fx = x - x0, fy = y - y0;
            float a = at(x0, y0), b = at(x0 + 1, y0), c = at(x0, y0 + 1), d = at(x0 + 1, y0 + 1);
            return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
        }
    }
}
