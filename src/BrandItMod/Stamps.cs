/*
 * Loads a zlib-compressed set of named square masks, one byte per pixel, and samples them with
 * bilinear filtering at normalized coordinates. Read expects a four-byte tag, a stamp count and a
 * side length, then for each stamp a length-prefixed UTF-8 name and Size*Size bytes in row-major
 * order.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace BrandItMod;

public sealed class Stamps
{
    public int Size;
    public readonly System.Collections.Generic.List<string> Names = new();
    public readonly System.Collections.Generic.List<byte[]> Masks = new();

    public static Stamps Read(Stream s)
    {
        var r = new BinaryReader(new ZLibStream(s, CompressionMode.Decompress));
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "BIS1") throw new InvalidDataException("not a stamp set");
        var set = new Stamps(); int n = r.ReadInt32(); set.Size = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            set.Names.Add(Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())));
            set.Masks.Add(r.ReadBytes(set.Size * set.Size));
        }
        return set;
    }

    // bilinear, so a stamp is as soft as it was drawn.
    public float Sample(int i, float u, float v)
    {
        var m = Masks[i];
        // Subtracting 0.5 puts pixel centres on whole numbers. Example with Size 4 and u 0.5: sx
        // is 1.5, x0 is 1 and fx is 0.5, halfway between pixels 1 and 2.
        float sx = u * Size - 0.5f, sy = v * Size - 0.5f;
        int x0 = (int)System.Math.Floor(sx), y0 = (int)System.Math.Floor(sy);
        float fx = sx - x0, fy = sy - y0;
        // Pixels outside the mask count as 0, so edges fade out. Example: u 0 gives sx -0.5, x0 -1
        // and fx 0.5, which is half of pixel 0.
        float P(int px, int py) => px >= 0 && py >= 0 && px < Size && py < Size ? m[py * Size + px] / 255f : 0f;
        return Mathf.Lerp(Mathf.Lerp(P(x0, y0), P(x0 + 1, y0), fx), Mathf.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx), fy);
    }
}
