/*
 * Returns a named embedded resource as a stream, or null when it is absent. The first two bytes
 * are checked against the gzip signature and the stream is rewound. Gzipped data is then fully
 * unpacked into memory, and the original stream is disposed along with the GZipStream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Schedule2
{
    // Opens an embedded resource, unpacking it when it is gzip'd and returning it as is otherwise.
    public static class Res
    {
        public static readonly Assembly Asm = typeof(Res).Assembly;

        public static Stream Open(string name)
        {
            Stream s = Asm.GetManifestResourceStream(name);
            if (s == null) return null;
            int a = s.ReadByte(), b = s.ReadByte();
            s.Position = 0;
            if (a != 0x1f || b != 0x8b) return s; // raw, not gzipped
            MemoryStream ms = new MemoryStream();
            using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress)) gz.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }
    }

}
