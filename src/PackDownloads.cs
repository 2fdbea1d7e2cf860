/*
 * Downloads, checks and installs art packs that a catalogue embedded in the assembly describes,
 * and tells whether a pack is already installed. Download streams each listed piece over HTTPS
 * into one temporary archive and hashes each piece as it arrives, then hands the archive to
 * Install. Install checks the whole archive's size and digest, unpacks only the files its
 * pack.json lists into a staging folder under root, verifies each file's hash and swaps the
 * staging folder in. Installed later trusts a folder only if Install's verified.sha256 marker
 * matches the catalogue digest and every listed file exists.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace CompanionDock;

/// <summary>
/// Download, verification and installation of paid art packs.
/// </summary>
public static class PackDownloads
{
    /// <summary>
    /// Hosted compares piece URLs with this host exactly, so catalogue entries pointing anywhere
    /// else fail Valid and are dropped from the catalogue.
    /// </summary>
    public const string Host = "updates.packs.example";

    private static IReadOnlyList<DownloadablePack>? catalog;
    /// <summary>
    /// The catalogue is built on first access and cached for the rest of the process; an embedded
    /// resource that is missing gives an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<DownloadablePack> Catalog => catalog ??= Load();

    public sealed class PackException(string message) : Exception(message);

    private static IReadOnlyList<DownloadablePack> Load()
    {
        using var stream = typeof(PackDownloads).Assembly.GetManifestResourceStream("CompanionDock.pack-catalog.json");
        return stream is null ? [] : Parse(new StreamReader(stream).ReadToEnd());
    }

    /// <summary>
    /// A JSON null gives an empty list, and entries that fail Valid are dropped without notice.
    /// Malformed JSON still throws JsonException.
    /// </summary>
    public static IReadOnlyList<DownloadablePack> Parse(string json) =>
        (JsonSerializer.Deserialize<DownloadablePack[]>(json, Json) ?? []).Where(Valid).ToArray();

    /// <summary>
    /// A pack needs a licensing entry with the same Id, positive sizes and counts, and well-formed
    /// digests. Its pieces' byte counts must add up to Bytes exactly, so a pack with no pieces sums
    /// to 0 and is rejected.
    /// </summary>
    public static bool Valid(DownloadablePack p) =>
        Licensing.Packs.Any(k => k.Id == p.Id) && p.Version > 0 && Hex(p.Sha256) && p.Bytes > 0 &&
        p.InstalledBytes > 0 && p.FileCount > 0 && p.Pieces.All(x => Hosted(x.Url) && Hex(x.Sha256) && x.Bytes > 0) &&
        p.Pieces.Sum(x => x.Bytes) == p.Bytes;

    public static bool Hosted(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
        u.Host == Host && u.IsDefaultPort;

    /// <summary>
    /// Only exactly 64 lowercase hex characters pass. Digest lowercases its output so that plain
    /// string comparison against catalogue values works.
    /// </summary>
    private static bool Hex(string s) => s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || c is >= 'a' and <= 'f');
    public static DownloadablePack? Find(string id) => Catalog.FirstOrDefault(p => p.Id == id);
    /// <summary>
    /// Each version and digest gets its own folder, for example Id "cats", version 3 gives
    /// "cats-v3-" followed by the first 12 digest characters.
    /// </summary>
    public static string Folder(DownloadablePack p, string root) => Path.Combine(root, $"{p.Id}-v{p.Version}-{p.Sha256[..12]}");
    public static string Resources(DownloadablePack p, string root) => Path.Combine(Folder(p, root), "Resources");
    /// <summary>
    /// Covers the archive, the installed files counted twice (staging plus an older copy until it
    /// is deleted) and 64 MiB of slack: 100 MiB download, 300 MiB installed gives 764 MiB.
    /// </summary>
    public static long RequiredSpace(DownloadablePack p) => p.Bytes + p.InstalledBytes * 2 + 64L * 1024 * 1024;

    public static string Digest(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Read or parse failures count as not installed. The marker must hold the catalogue digest,
    /// the manifest must match Id, Version and FileCount, and every listed path must exist under
    /// Resources.
    /// </summary>
    public static bool Installed(DownloadablePack p, string root)
    {
        var folder = Folder(p, root);
        try
        {
            if (!File.Exists(Path.Combine(folder, "verified.sha256")) ||
                File.ReadAllText(Path.Combine(folder, "verified.sha256")) != p.Sha256) return false;
            var m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "pack.json")), Json);
            return m is not null && m.Id == p.Id && m.Version == p.Version && m.Files.Count == p.FileCount &&
                m.Files.Keys.All(f => PackAssets.ValidRelative(f) && File.Exists(Path.Combine(folder, "Resources", f.Replace('/', Path.DirectorySeparatorChar))));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    public sealed record Manifest(string Id, int Version, Dictionary<string, string> Files);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Extensions are compared after lowercasing, so ".PNG" in a manifest is accepted.
    /// </summary>
    private static readonly string[] Allowed = [".png", ".json", ".gif"];

    /// <summary>
    /// Unpacks a downloaded archive into a private staging folder and on success moves it in place of any earlier copy.
    /// </summary>
    public static void Install(string archive, DownloadablePack pack, string root, bool authorized,
                               CancellationToken cancel = default)
    {
        if (!authorized) throw new PackException("Import a purchase license for this pack first.");
        // The whole archive must match the catalogue's size and SHA-256 before anything is
        // unpacked.
        if (!Valid(pack) || new FileInfo(archive).Length != pack.Bytes || Digest(archive) != pack.Sha256)
            throw new PackException("This pack download is incomplete or does not match this version of Companion Dock. Download it again.");
        cancel.ThrowIfCancellationRequested();
        Directory.CreateDirectory(root);
        // A fresh GUID-named folder under root keeps concurrent or aborted installs apart; the
        // finally block deletes it if the swap never happens.
        var staging = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
        var resources = Path.Combine(staging, "Resources");
        var des = (string relative) => Path.Combine(resources, relative.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                // When entry names repeat, only the first entry with each name is used.
                var entries = zip.Entries.GroupBy(e => e.FullName).ToDictionary(g => g.Key, g => g.First());
                // pack.json is read fully into memory, so it is capped at 16 MiB before reading.
                if (!entries.TryGetValue("pack.json", out var metaEntry) || metaEntry.Length > 16L * 1024 * 1024)
                    throw new PackException("Pack contents do not match the download catalogue.");
                byte[] metaBytes;
                using (var metaStream = metaEntry.Open())
                using (var buffer = new MemoryStream())
                {
                    metaStream.CopyTo(buffer);
                    metaBytes = buffer.ToArray();
                }
                var m = JsonSerializer.Deserialize<Manifest>(metaBytes, Json);
                if (m is null || m.Id != pack.Id || m.Version != pack.Version || m.Files.Count != pack.FileCount)
                    throw new PackException("Pack contents do not match the download catalogue.");
                if (m.Files.Any(f => !PackAssets.ValidRelative(f.Key) || !Allowed.Contains(Path.GetExtension(f.Key).ToLowerInvariant()) || !Hex(f.Value)))
                    throw new PackException("Unsupported pack content.");
                Directory.CreateDirectory(resources);
                File.WriteAllBytes(Path.Combine(staging, "pack.json"), metaBytes);
                // Unpacked bytes, link copies included, may exceed InstalledBytes by a quarter
                // plus 64 MiB: 300 MiB installed allows 439 MiB.
                var budget = pack.InstalledBytes + pack.InstalledBytes / 4 + 64L * 1024 * 1024;
                long written = 0;
                // Extracts one listed file, recursing through link entries to their targets; depth
                // counts link hops from the listed file.
                void Write(string relative, int depth)
                {
                    cancel.ThrowIfCancellationRequested();
                    var dest = des(relative);
                    // A file already produced, for example as an earlier link's target, is not
                    // written again.
                    if (File.Exists(dest)) return;
                    // A link cycle A→B→A never creates A before recursing, so it climbs to depth 9
                    // and fails here instead of looping.
                    if (depth > 8 || !entries.TryGetValue("Resources/" + relative, out var entry))
                        throw new PackException("A pack image is missing. Try downloading the pack again.");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    const int ReparsePoint = 0xA000;
                    // The high 16 bits of the external attributes hold Unix mode bits, and this
                    // file type marks a link entry whose content is the target path.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == ReparsePoint)
                    {
                        if (entry.Length > 1024) throw new PackException("Unsupported pack content.");
                        using var stream = new StreamReader(entry.Open());
                        var target = stream.ReadToEnd();
                        // The target is resolved against the link's own folder and must land
                        // inside Resources, and its relative form must pass ValidRelative.
                        var canonical = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(dest)!, target.Replace('/', Path.DirectorySeparatorChar)));
                        if (!canonical.StartsWith(resources + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new PackException("Unsupported pack content.");
                        var other = canonical[(resources.Length + 1)..].Replace(Path.DirectorySeparatorChar, '/');
                        if (!PackAssets.ValidRelative(other)) throw new PackException("Unsupported pack content.");
                        Write(other, depth + 1);
                        File.Copy(des(other), dest);
                        // The copy's real size counts toward the budget, so many links to one
                        // large file cannot bypass it.
                        written += new FileInfo(dest).Length;
                    }
                    else
                    {
                        // Regular entries over 256 MiB are refused before extraction.
                        if (entry.Length > 256L * 1024 * 1024) throw new PackException("Unsupported pack content.");
                        entry.ExtractToFile(dest);
                        written += entry.Length;
                    }
                    if (written > budget) throw new PackException("This pack is larger than expected. Download it again.");
                }
                foreach (var f in m.Files.Keys) Write(f, 0);
                // Hashes are checked only after every file is written, so link copies are verified
                // against their own manifest digests.
                foreach (var (relative, sha) in m.Files)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (Digest(des(relative)) != sha)
                        throw new PackException("A pack image failed its integrity check. Try downloading the pack again.");
                }
                // Link targets that the manifest does not list were extracted only to be copied,
                // and are deleted here.
                var listed = new HashSet<string>(m.Files.Keys.Select(des), StringComparer.OrdinalIgnoreCase);
                foreach (var extra in Directory.EnumerateFiles(resources, "*", SearchOption.AllDirectories)
                                               .Where(f => !listed.Contains(f)).ToList()) File.Delete(extra);
            }
            // The marker is written last inside staging, so a folder that Installed accepts has
            // passed every check above.
            File.WriteAllText(Path.Combine(staging, "verified.sha256"), pack.Sha256);
            cancel.ThrowIfCancellationRequested();
            // An existing copy is first moved to a unique .old- name, then staging takes its
            // place, and only then is the old copy deleted.
            var dir = Folder(pack, root);
            var retire = dir + ".old-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(dir)) Directory.Move(dir, retire);
            Directory.Move(staging, dir);
            if (Directory.Exists(retire)) Directory.Delete(retire, true);
        }
        catch (InvalidDataException) { throw new PackException("The pack could not be unpacked. Check available disk space and try again."); }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    public static void Remove(DownloadablePack pack, string root)
    {
        var dir = Folder(pack, root);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Redirects are not followed, so Download's check for a 200 status rejects any redirect
    /// response. There is no timeout; only the cancellation token stops a slow transfer.
    /// </summary>
    public static HttpClient Client(string version)
    {
        var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CompanionDock-Windows/" + version);
        return client;
    }

    /// <summary>
    /// Streams every piece into a temporary archive, verifying each, then installs the archive.
    /// </summary>
    public static async Task Download(DownloadablePack pack, string root, HttpClient http, bool authorized,
                                      IProgress<long>? progress = null, CancellationToken cancel = default)
    {
        if (!authorized) throw new PackException("Import a purchase license for this pack first.");
        if (!Valid(pack)) throw new PackException("Invalid pack download catalogue.");
        Directory.CreateDirectory(root);
        // CreateNew with a unique name means an existing file is never reused, and the finally
        // block removes this file on every path.
        var temp = Path.Combine(root, ".download-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                // Total bytes of the pieces already finished, so progress is cumulative: after 40
                // MiB and then 10 MiB of a second piece it reports 50 MiB.
                long before = 0;
                var buffer = new byte[1024 * 1024];
                foreach (var part in pack.Pieces)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, part.Url);
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    // A Content-Length header, when present, must equal the piece size; without
                    // one, the byte count is enforced while reading.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        response.Content.Headers.ContentLength is { } length && length != part.Bytes)
                        throw new PackException("The pack download is unavailable or incomplete. Try again; your purchase is still saved.");
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long received = 0;
                    await using var input = await response.Content.ReadAsStreamAsync(cancel);
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancel)) > 0)
                    {
                        received += count;
                        // Stops as soon as a piece runs past its declared size, before the extra
                        // data is written.
                        if (received > part.Bytes)
                            throw new PackException("The pack download is unavailable or incomplete. Try again; your purchase is still saved.");
                        hash.AppendData(buffer, 0, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), cancel);
                        progress?.Report(before + received);
                    }
                    // A short piece or a hash mismatch aborts the download; the hasher is reset
                    // for the next piece.
                    if (received != part.Bytes || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != part.Sha256)
                        throw new PackException("The pack download is unavailable or incomplete. Try again; your purchase is still saved.");
                    before += part.Bytes;
                }
            }
            // Install runs only after the output stream is disposed, so it reads a fully flushed
            // file; its PackException passes through unchanged.
            Install(temp, pack, root, authorized, cancel);
        }
        catch (HttpRequestException)
        {
            throw new PackException("Companion Dock couldn't reach the pack download. Check your internet connection and try again; your purchase is still saved.");
        }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
