namespace CompanionDock;

/// <summary>Reads the header of PNG bytes.</summary>
public static class Png
{
    static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Width and height from the IHDR chunk, or null when the bytes aren't a PNG.</summary>
    public static (int W, int H)? Size(byte[] data) =>
        data.Length >= 24 && data.AsSpan().StartsWith(Signature) && data.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)))
            : null;
}
