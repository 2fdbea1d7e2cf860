/*
 * Keeps the custom button pictures of one shortcut catalog in its ShortcutImages folder. A
 * picture's reference is "picture-" and the SHA-256 digest of its PNG bytes, so the reference
 * names the file (ShortcutImages/<Digest>.png) and proves its content.
 */
using System.IO;
using System.Security.Cryptography;

namespace CompanionDock;

public sealed class ShortcutImageStore(string directory)
{
    private const string Prefix = "picture-";
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public string Folder { get; } = Path.Combine(directory, "ShortcutImages");

    public static string Reference(byte[] data) => Prefix + Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>The digest part of a picture reference, or null when the reference is not one.</summary>
    public static string? Digest(string reference) =>
        reference.StartsWith(Prefix, StringComparison.Ordinal) && reference.Length == Prefix.Length + 64
        && reference.Skip(Prefix.Length).All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))
            ? reference[Prefix.Length..] : null;

    /// <summary>True when the bytes are a PNG whose digest is the one the reference names.</summary>
    public static bool Valid(byte[] data, string reference) =>
        data.AsSpan().StartsWith(Signature) && Digest(reference) is not null && Reference(data) == reference;

    public static void Validate(byte[] data, string reference)
    {
        if (!Valid(data, reference))
            throw CatalogException.Invalid("This picture isn't a PNG image that matches its reference. Choose it again.");
    }

    private string PathOf(string reference) => Path.Combine(Folder, Digest(reference) + ".png");

    /// <summary>The stored bytes, or null when the picture is missing or no longer matches.</summary>
    public byte[]? Read(string reference)
    {
        if (Digest(reference) is null || !File.Exists(PathOf(reference))) return null;
        var data = File.ReadAllBytes(PathOf(reference));
        return Valid(data, reference) ? data : null;
    }

    public bool Contains(string reference) => Read(reference) is not null;

    /// <summary>Writes each picture the folder doesn't hold yet; a stored picture is never rewritten.</summary>
    public void Persist(IReadOnlyDictionary<string, byte[]> images)
    {
        foreach (var (reference, data) in images)
        {
            Validate(data, reference);
            if (Contains(reference)) continue;
            Directory.CreateDirectory(Folder);
            AtomicFile.Write(data, PathOf(reference));
        }
    }
}
