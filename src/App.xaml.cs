/*
 * Keeps a shortcut catalog in one directory, and defines setup records and starter shortcut sets
 * picked by companion name. Each load and save runs while holding an exclusive lock file. Load
 * tries the primary file, then the previous copy, then a migration record, and seeds a new catalog
 * only when none of them exist. It records the bytes it accepted in expected. EnsureUnchanged and
 * Save compare the primary file on disk against those bytes and report a conflict if anything else
 * changed it, so Save needs a successful Load first. StarterRoles builds launcher assignments that
 * place a role's essentials before reconciling them with the available shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace CompanionDock;

public sealed class ShortcutRepository(string directory) {
    /// <summary>
    /// Bytes of the primary file as last loaded or written by this instance. A later save goes
    /// ahead only while the primary file on disk still equals them.
    /// </summary>
    private byte[]? expected;
    private bool loaded;
    public string Directory { get; } = directory;
    public string Primary => Path.Combine(Directory, "shortcuts.json");
    public string Previous => Path.Combine(Directory, "shortcuts.previous.json");
    public string Migration => Path.Combine(Directory, "shortcuts.migration.json");
    /// <summary>
    /// Every write, including backups and preserved damaged files, goes through this replaceable
    /// delegate. By default it calls AtomicFile.Write.
    /// </summary>
    public Action<byte[], string> Write { get; set; } = AtomicWrite;
    private static void AtomicWrite(byte[] data, string path) => AtomicFile.Write(data, path);
    private T WithLock<T>(Func<T> operation) {
        System.IO.Directory.CreateDirectory(Directory);
        FileStream lockStream;
        // FileShare.None makes a second opener fail with IOException while the lock is held. That
        // failure is reported as Unavailable instead of waiting for the lock.
        try { lockStream = new FileStream(Path.Combine(Directory, "shortcuts.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw CatalogException.Unavailable("Another Companion Dock is saving shortcuts. Try again after it finishes."); }
        // The lock is held only while the operation runs and is released when the stream is
        // disposed.
        using (lockStream) return operation();
    }
    private static byte[]? Read(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
    /// <summary>
    /// A new GUID in each name keeps a later damaged copy from overwriting an earlier one.
    /// </summary>
    private void PreserveDamaged(byte[] data) => Write(data, Path.Combine(Directory, $"shortcuts.unreadable.{Guid.NewGuid()}.json"));
    public Loaded Load(Func<ShortcutCatalog> seed, byte[]? legacyData) => WithLock(() => {
        var primary = Read(Primary);
        if (primary is not null) {
            try {
                var decoded = ShortcutCatalog.Decode(primary);
                expected = primary; loaded = true;
                return new Loaded(decoded, null);
            } catch (CatalogException error) when (error.Problem == CatalogProblem.Version) { throw; }
            catch (CatalogException) {
                var previous = Read(Previous);
                // With no backup, the damaged primary is left in place and no seed catalog is
                // written.
                if (previous is null) throw CatalogException.Unavailable("The shortcut catalog could not be read. It was preserved; no defaults were substituted.");
                var recovered = ShortcutCatalog.Decode(previous);
                // Previous is decoded before anything is written, so a second decode failure
                // leaves the disk untouched. The damaged bytes are saved before the primary is
                // overwritten.
                PreserveDamaged(primary); Write(previous, Primary);
                expected = previous; loaded = true;
                return new Loaded(recovered, "Recovered the previous shortcut catalog. The unreadable file was preserved in the application data folder.");
            }
        }
        // Save writes Previous before Primary, so a missing primary with a backup present is
        // treated as a save interrupted between those writes.
        var backup = Read(Previous);
        if (backup is not null) {
            var recovered = ShortcutCatalog.Decode(backup);
            Write(backup, Primary); expected = backup; loaded = true;
            return new Loaded(recovered, "Recovered the previous shortcut catalog after an interrupted save.");
        }
        var migration = Read(Migration);
        ShortcutCatalog catalog;
        // An existing migration record is reused, so a run that stopped before writing the primary
        // rebuilds the same catalog instead of seeding again.
        if (migration is not null) {
            int version;
            // schemaVersion is read on its own first, so an unsupported version is reported as a
            // Version error rather than a deserialization failure.
            try { using var document = JsonDocument.Parse(migration); version = document.RootElement.GetProperty("schemaVersion").GetInt32(); }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { throw CatalogException.Unavailable("The shortcut migration record is unreadable. It was preserved unchanged."); }
            if (version != 1) throw CatalogException.Version(version);
            var snapshot = JsonSerializer.Deserialize<Snapshot>(migration, ShortcutCatalog.Json);
            if (snapshot is null) throw CatalogException.Unavailable("The shortcut migration record is unreadable. It was preserved unchanged.");
            snapshot.Catalog.Validate();
            catalog = snapshot.Catalog;
        } else {
            catalog = seed(); catalog.Validate();
            var snapshot = new Snapshot { OriginalLegacyData=legacyData, Catalog=catalog };
            // The migration record, holding the legacy bytes and the seeded catalog, is written
            // before the primary file.
            Write(JsonSerializer.SerializeToUtf8Bytes(snapshot, ShortcutCatalog.Json), Migration);
        }
        var encoded = catalog.Encode(); Write(encoded, Primary); expected = encoded; loaded = true;
        return new Loaded(catalog, null);
    });
    /// <summary>
    /// Fails with Conflict when Load has not succeeded, when the primary file is missing, or when
    /// its bytes differ from expected.
    /// </summary>
    public void EnsureUnchanged() { if (!loaded || expected is null || Read(Primary) is not { } observed || !observed.SequenceEqual(expected)) throw CatalogException.Conflict(); }
    public void Save(ShortcutCatalog catalog, Action? prepare = null) {
        // Encoding happens before the lock is taken, so an encoding failure never holds the lock.
        var next = catalog.Encode();
        WithLock(() => {
            // The check is repeated inside the lock so that no other writer can change the file
            // between the check and the writes.
            if (!loaded || expected is null || Read(Primary) is not { } observed || !observed.SequenceEqual(expected)) throw CatalogException.Conflict();
            // prepare runs after the check but before any write, so an exception from it aborts
            // the save with nothing written.
            prepare?.Invoke();
            // When the encoding is identical, nothing is written and Previous keeps its older
            // content.
            if (next.SequenceEqual(expected)) return 0;
            // The old bytes go to Previous first, so an interruption leaves a copy Load can
            // recover. expected changes only after both writes succeed.
            Write(expected, Previous); Write(next, Primary); expected = next; return 0;
        });
    }
    public sealed record Loaded(ShortcutCatalog Catalog, string? Notice);
    private sealed class Snapshot {
        public int SchemaVersion { get; set; } = 1;
        public ShortcutCatalog Catalog { get; set; } = new();
        public byte[]? OriginalLegacyData { get; set; }
    }
}
public sealed class ShortcutSetup {
    [JsonRequired] public ShortcutCatalog Catalog { get; set; } = new();
    [JsonRequired] public Dictionary<string, byte[]> Images { get; set; } = [];
    /// <summary>
    /// A new setup defaults to a two-column assignment.
    /// </summary>
    [JsonRequired] public LauncherAssignments Positions { get; set; } = new() { Columns = 2 };
}
public sealed record MacImport(ShortcutSetup Setup, int Shortcuts, int Pictures, int MissingPictures, int MacPaths, bool Positions);
public sealed class ShortcutSetupRecord {
    [JsonRequired] public string Name { get; set; } = "";
    [JsonRequired] public ShortcutSetup Setup { get; set; } = new();
    public bool? Automatic { get; set; }
    public DateTimeOffset? SavedAt { get; set; }
}
/// <summary>
/// Essentials come before pages and are not deduplicated here. Positions applies Distinct.
/// </summary>
public sealed record StarterRole(string Title, string[] Essentials, string[] Pages) { public IEnumerable<string> IDs => [.. Essentials, .. Pages]; }
public static class StarterRoles {
    public static readonly StarterRole Social = new("Social",["youtube-studio","instagram","facebook","tiktok"],["x","threads","bluesky","pinterest","reddit","linkedin","twitch","discord"]);
    public static readonly StarterRole AI = new("AI",["chatgpt","claude","gemini","perplexity"],["grok","copilot","deepseek","qwen","kimi","mistral","google-ai-studio","notebooklm","firefly","canva","midjourney","suno"]);
    public static readonly StarterRole Workspace = new("Workspace",["gmail","google-drive","google-calendar","google-docs"],["google-sheets","google-slides","google-meet","google-keep","google-forms","google-photos","google-tasks","google-contacts"]);
    public static readonly StarterRole Entertainment = new("Entertainment",["spotify","youtube","apple-music","twitch"],["youtube-music","netflix","disney","hulu","prime-video","videos","steam","discord"]);
    public static readonly StarterRole Everyday = new("Everyday",["downloads","documents","notepad","google-tasks"],["desktop","images","videos","music-folder","google-calendar","calculator","google-keep","system-settings"]);
    public static IReadOnlyList<StarterRole> All { get; } = [Social, AI, Workspace, Entertainment, Everyday];
    /// <summary>
    /// Any name not listed, including an empty one, falls back to the Social role.
    /// </summary>
    public static StarterRole For(string companion) => companion switch { "Nova" or "Orin" or "Jewel Dragon" or "Porcelain Mage" => AI, "Torq" or "Jewel Tortoise" or "Train Engineer" or "Bastion" => Workspace, "Comet" or "Flint" or "Jewel Phoenix" or "Stitched Rabbit" => Entertainment, "Halo" or "Windup Knight" or "Fen" or "Jewel Deer" => Everyday, _ => Social };
    public static LauncherAssignments Positions(StarterRole role, IReadOnlyList<Shortcut> items) {
        var grid = new LauncherGrid(2,1,1); var available = items.Select(s=>s.Id).ToHashSet();
        var assignments = new LauncherAssignments { SetupName=role.Title, CuratedIDs=[.. role.IDs.Where(available.Contains).Distinct()], RepeatEssentials=true, Columns=grid.Columns, Rows=grid.Rows };
        // Essentials missing from items are dropped before indexing, so the remaining ones move up
        // into the earlier slots.
        var essentials = role.Essentials.Where(available.Contains).ToList();
        // The last two slot arguments are i/2 and i%2, so i = 0, 1, 2, 3 gives (0,0), (0,1),
        // (1,0), (1,1), filling two slots at each step of i/2.
        for (var i = 0; i < essentials.Count; i++) assignments.Slots[new LauncherSlot(0,true,i/2,i%2).Key] = essentials[i];
        assignments.Reconcile(items, grid); return assignments;
    }
}
/// <summary>
/// Entries that carry a preset setup count as built-in.
/// </summary>
public sealed record ShortcutSetupEntry(string Name, string Path, bool Automatic, DateTimeOffset Saved, ShortcutSetup? Preset = null) { public bool BuiltIn => Preset is not null; }
