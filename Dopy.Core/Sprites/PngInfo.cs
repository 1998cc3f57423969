namespace Dopy.Core.Sprites;

/// Reads a PNG's pixel size from its IHDR header without decoding the image.
public static class PngInfo
{
    static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// Width and height from the header; null when the file is missing or not a PNG.
    public static (int W, int H)? PixelSize(string path)
    {
        try
        {
            // 8-byte signature, then the IHDR chunk: length, type, width, height (big-endian).
            var head = new byte[24];
            using (var fs = File.OpenRead(path))
            {
                if (fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length) return null;
            }
            if (!head.AsSpan(0, 8).SequenceEqual(Signature) || head[12] != 'I' || head[13] != 'H' || head[14] != 'D' || head[15] != 'R') return null;
            return ((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16)),
                (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20)));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
