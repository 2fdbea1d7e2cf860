/*
 * Builds a pack archive in memory, split into two pieces that a fake HttpClient serves by exact
 * URL, and checks that PackDownloads installs it. The archive holds a pack.json that lists a.png
 * with its SHA-256 digest, plus the image itself. Download refuses when the pack is not
 * authorized, when the byte count is wrong, or when a piece has been altered. Valid and Parse
 * reject a pack on another host, and failed downloads leave the root folder empty.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CompanionDock;
using Xunit;

public class PackDownloadsTests
{
    /// <summary>
    /// Lowercase hex SHA-256, used alike for the image's manifest digest, each piece's digest and
    /// the whole archive's digest.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A guardians pack archive of one image, split into two pieces on the pack host.</summary>
    private static (DownloadablePack Pack, Dictionary<string, byte[]> Pieces) Pack(string host = PackDownloads.Host)
    {
        var image = new byte[] { 1, 2, 3, 4 };
        var zipped = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, and disposing the archive first finishes the
        // zip, so the bytes read after the block are complete.
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
        {
            using (var w = zip.CreateEntry("pack.json").Open())
                w.Write(Encoding.UTF8.GetBytes($$$"""{"id":"guardians","version":1,"files":{"a.png":"{{{Hex(image)}}}"}}"""));
            using (var w = zip.CreateEntry("Resources/a.png").Open()) w.Write(image);
        }
        var bytes = zipped.ToArray();
        // Splitting at byte 10 means the archive only verifies when both pieces are fetched and
        // joined in order.
        byte[] first = bytes[..10], second = bytes[10..];
        var pieces = new Dictionary<string, byte[]>
        {
            [$"https://{host}/g/1"] = first,
            [$"https://{host}/g/2"] = second,
        };
        var parts = pieces.Select(p => new PackDownloadPart(p.Key, p.Value.Length, Hex(p.Value))).ToArray();
        return (new DownloadablePack("guardians", 1, parts[0].Url, Hex(bytes), bytes.Length, image.Length, 1, parts), pieces);
    }

    /// <summary>
    /// A request for a URL not in the dictionary throws inside the handler instead of answering.
    /// </summary>
    private static HttpClient Serve(Dictionary<string, byte[]> pieces) => new(new Served(r =>
        new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(pieces[r.RequestUri!.ToString()]) }));

    [Fact]
    public async Task DownloadInstallsAVerifiedPackFromItsPieces()
    {
        var root = Directory.CreateTempSubdirectory("packs-").FullName;
        var (pack, pieces) = Pack();
        await PackDownloads.Download(pack, root, Serve(pieces), authorized: true);
        Assert.True(PackDownloads.Installed(pack, root));
        Assert.True(File.Exists(Path.Combine(PackDownloads.Resources(pack, root), "a.png")));
    }

    [Fact]
    public async Task RefusesUnpaidOtherHostBadCountAndWrongDigest()
    {
        var root = Directory.CreateTempSubdirectory("packs-").FullName;
        var (pack, pieces) = Pack();
        // The same pieces that install when authorized are refused when authorized is false.
        await Assert.ThrowsAsync<PackDownloads.PackException>(() => PackDownloads.Download(pack, root, Serve(pieces), authorized: false));

        // The pack built for another host fails Valid, and Parse drops it from a camelCase JSON
        // list.
        var (elsewhere, _) = Pack("updates.example");
        Assert.False(PackDownloads.Valid(elsewhere));
        Assert.Empty(PackDownloads.Parse(System.Text.Json.JsonSerializer.Serialize(new[] { elsewhere },
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase })));

        // A total one byte off fails both the Valid check and Download.
        var miscounted = pack with { Bytes = pack.Bytes + 1 };
        Assert.False(PackDownloads.Valid(miscounted));
        await Assert.ThrowsAsync<PackDownloads.PackException>(() => PackDownloads.Download(miscounted, root, Serve(pieces), authorized: true));

        // Copies every piece array, so flipping a byte in the copy leaves the original pieces
        // intact.
        var tampered = pieces.ToDictionary(p => p.Key, p => p.Value.ToArray());
        tampered.Values.Last()[0] ^= 0xFF;
        await Assert.ThrowsAsync<PackDownloads.PackException>(() => PackDownloads.Download(pack, root, Serve(tampered), authorized: true));
        Assert.False(PackDownloads.Installed(pack, root));
        // None of the refused downloads left any file or folder behind in the shared root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }
}
