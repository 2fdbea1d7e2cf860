/*
 * Supplies the dock's preset shortcut lists: a nine-entry creator set, thirty inactive optional
 * web entries, and a starter set of web services, personal folders and Windows apps. Starter
 * merges these into one all-active list without repeated ids. AddingMissing tops up an existing
 * list with the optional entries. FromLegacy turns saved title/value pairs into shortcuts with
 * fresh ids. Filesystem checks arrive as delegates. StockIDs reads LegacyPersonal, Creator and
 * Additions while static fields initialise in declaration order, so those must stay above it.
 */
global using System.Globalization;
global using System.Net;
global using System.Windows;
using System.IO;

namespace CompanionDock;

/// <summary>
/// Holds the eight paths Starter reads. System and Windows serve only as bases for the built-in app
/// paths; Downloads reaches Creator, and the other five become folder shortcuts.
/// </summary>
public sealed record KnownFolders(string Downloads, string Documents, string Desktop, string Pictures, string Videos, string Music, string System, string Windows);

public static class ShortcutPresets
{
    /// <summary>
    /// Note given to every StarterWeb entry; it is also the first string in AutomaticNotes.
    /// </summary>
    private const string Browser = "Opens in your default browser; sign in with your own account";

    /// <summary>
    /// Every preset entry is a fresh Shortcut built here, active unless told otherwise and with no
    /// icon by default.
    /// </summary>
    private static Shortcut S(string id, string label, ShortcutKind kind, string destination, string note,
        string? icon = null, bool active = true) => new()
    {
        Id = id,
        Label = label,
        Kind = kind,
        Destination = destination,
        Note = note,
        Icon = icon,
        IsActive = active,
    };

    /// <summary>
    /// Builds a web-kind shortcut that carries the generic homepage note unless another note is
    /// passed.
    /// </summary>
    private static Shortcut W(string id, string label, string url, string note = "Service homepage", string? icon = null, bool active = true) =>
        S(id, label, ShortcutKind.Web, url, note, icon, active);

    /// <summary>
    /// Returns a new list on each call, so callers may edit it. The downloads path becomes the only
    /// folder entry and reuses the videos icon, while Studio reuses the youtube icon.
    /// </summary>
    public static List<Shortcut> Creator(string downloads) =>
    [
        W("youtube", "YouTube", "https://www.youtube.com/"),
        W("instagram", "Instagram", "https://www.instagram.com/"),
        W("tiktok", "TikTok", "https://www.tiktok.com/"),
        W("facebook", "Facebook", "https://www.facebook.com/"),
        W("threads", "Threads", "https://www.threads.com/"),
        W("x", "X", "https://x.com/"),
        W("pinterest", "Pinterest", "https://www.pinterest.com/"),
        W("youtube-studio", "Studio", "https://studio.youtube.com/", "YouTube Studio", "youtube"),
        S("downloads", "Downloads", ShortcutKind.Folder, downloads, "Downloads folder", "videos"),
    ];

    /// <summary>
    /// Lists the fixed note texts that Creator, Additions and Starter assign. The five folder notes
    /// follow the same "Your X folder" form that Starter builds, giving twelve strings in all. A
    /// new sequence is built on every read.
    /// </summary>
    public static IEnumerable<string> AutomaticNotes => new[]
    {
        Browser, "Service homepage", "Service dashboard", "YouTube Studio", "Downloads folder", "Your ChatGPT Dots", "Built-in Windows app",
    }.Concat(new[] { "Documents", "Desktop", "Pictures", "Videos", "Music" }.Select(f => "Your " + f + " folder"));

    /// <summary>
    /// These ids are read only by StockIDs. Some of them match Creator ids, and suno, images and
    /// videos match ids built in Starter.
    /// </summary>
    private static readonly string[] LegacyPersonal =
        ["youtube", "instagram", "tiktok", "facebook", "threads", "x", "pinterest", "norvania", "suno", "banger", "videos", "images"];

    /// <summary>
    /// Thirty optional web services, all inactive. These instances are shared, so AddingMissing
    /// adds "with" copies, and Starter activates copies rather than the originals.
    /// </summary>
    public static readonly IReadOnlyList<Shortcut> Additions =
    [
        W("gmail", "Gmail", "https://mail.google.com/", icon: "gmail", active: false),
        W("google-photos", "Google Photos", "https://photos.google.com/", icon: "google-photos", active: false),
        W("github", "GitHub", "https://github.com/", icon: "github", active: false),
        W("google-drive", "Google Drive", "https://drive.google.com/", icon: "google-drive", active: false),
        W("google-docs", "Google Docs", "https://docs.google.com/document/", icon: "google-docs", active: false),
        W("google-sheets", "Google Sheets", "https://docs.google.com/spreadsheets/", icon: "google-sheets", active: false),
        W("notion", "Notion", "https://www.notion.so/", icon: "notion", active: false),
        W("figma", "Figma", "https://www.figma.com/", icon: "figma", active: false),
        W("google-analytics", "Google Analytics", "https://analytics.google.com/", icon: "google-analytics", active: false),
        W("slack", "Slack", "https://slack.com/", icon: "slack", active: false),
        W("zoom", "Zoom", "https://zoom.us/", icon: "zoom", active: false),
        W("shopify", "Shopify", "https://admin.shopify.com/", icon: "shopify", active: false),
        W("gumroad", "Gumroad", "https://gumroad.com/", icon: "gumroad", active: false),
        W("etsy", "Etsy", "https://www.etsy.com/", icon: "etsy", active: false),
        W("stripe", "Stripe", "https://dashboard.stripe.com/", "Service dashboard", "stripe", false),
        W("cloudflare", "Cloudflare", "https://dash.cloudflare.com/", "Service dashboard", "cloudflare", false),
        W("lemonsqueezy", "Lemon Squeezy", "https://app.lemonsqueezy.com/", "Service dashboard", "lemonsqueezy", false),
        W("bluesky", "Bluesky", "https://bsky.app/", icon: "bluesky", active: false),
        W("chatgpt", "ChatGPT", "https://chatgpt.com/", icon: "chatgpt", active: false),
        W("claude", "Claude", "https://claude.ai/", icon: "claude", active: false),
        W("gemini", "Gemini", "https://gemini.google.com/", icon: "gemini", active: false),
        W("grok", "Grok", "https://grok.com/", icon: "grok", active: false),
        W("muse", "Muse", "https://muse.ai/", icon: "muse", active: false),
        W("dot", "Dot", "https://chatgpt.com/dots", "Your ChatGPT Dots", "dot", active: false),
        W("deepseek", "DeepSeek", "https://chat.deepseek.com/", icon: "deepseek", active: false),
        W("qwen", "Qwen", "https://qwen.ai/", icon: "qwen", active: false),
        W("kimi", "Kimi", "https://www.kimi.com/", icon: "kimi", active: false),
        W("perplexity", "Perplexity", "https://www.perplexity.ai/", icon: "perplexity", active: false),
        W("copilot", "Copilot", "https://copilot.microsoft.com/", icon: "copilot", active: false),
        W("mistral", "Le Chat", "https://chat.mistral.ai/", icon: "mistral", active: false),
    ];

    /// <summary>
    /// Twenty-five services for the first-run list; they become web shortcuts with the Browser note
    /// and no icon.
    /// </summary>
    private static readonly (string id, string name, string url)[] StarterWeb =
    [
        ("google-calendar", "Google Calendar", "https://calendar.google.com/"),
        ("google-slides", "Google Slides", "https://docs.google.com/presentation/"),
        ("google-meet", "Google Meet", "https://meet.google.com/"),
        ("google-keep", "Google Keep", "https://keep.google.com/"),
        ("google-forms", "Google Forms", "https://docs.google.com/forms/"),
        ("google-tasks", "Google Tasks", "https://tasks.google.com/"),
        ("google-contacts", "Google Contacts", "https://contacts.google.com/"),
        ("google-ai-studio", "AI Studio", "https://aistudio.google.com/"),
        ("notebooklm", "NotebookLM", "https://notebooklm.google.com/"),
        ("firefly", "Adobe Firefly", "https://firefly.adobe.com/"),
        ("canva", "Canva", "https://www.canva.com/"),
        ("midjourney", "Midjourney", "https://www.midjourney.com/"),
        ("suno", "Suno", "https://suno.com/"),
        ("reddit", "Reddit", "https://www.reddit.com/"),
        ("linkedin", "LinkedIn", "https://www.linkedin.com/"),
        ("twitch", "Twitch", "https://www.twitch.tv/"),
        ("discord", "Discord", "https://discord.com/app"),
        ("spotify", "Spotify", "https://open.spotify.com/"),
        ("apple-music", "Apple Music", "https://music.apple.com/"),
        ("youtube-music", "YouTube Music", "https://music.youtube.com/"),
        ("netflix", "Netflix", "https://www.netflix.com/"),
        ("disney", "Disney+", "https://www.disneyplus.com/"),
        ("hulu", "Hulu", "https://www.hulu.com/"),
        ("prime-video", "Prime Video", "https://www.primevideo.com/"),
        ("steam", "Steam", "https://store.steampowered.com/"),
    ];

    /// <summary>
    /// Union of the legacy ids, the Creator ids, the Additions ids and grok-bot, compared
    /// case-sensitively. The path passed to Creator sets only the downloads destination, not any
    /// id. Starter-only ids such as documents or calculator are absent, except those also in
    /// LegacyPersonal.
    /// </summary>
    public static readonly HashSet<string> StockIDs = LegacyPersonal
        .Concat(Creator(@"C:\").Select(s => s.Id)).Concat(Additions.Select(s => s.Id)).Append("grok-bot").ToHashSet(StringComparer.Ordinal);

    public static List<Shortcut> Starter(KnownFolders folders, Func<string, bool> fileExists)
    {
        var items = StarterWeb.Select(w => W(w.id, w.name, w.url, Browser)).ToList();
        // Two folder ids differ from their labels: images for Pictures and music-folder for Music.
        // The note text matches the folder pattern in AutomaticNotes.
        foreach (var f in new[]
        {
            ("documents", "Documents", folders.Documents), ("desktop", "Desktop", folders.Desktop),
            ("images", "Pictures", folders.Pictures), ("videos", "Videos", folders.Videos),
            ("music-folder", "Music", folders.Music),
        }) items.Add(S(f.Item1, f.Item2, ShortcutKind.Folder, f.Item3, "Your " + f.Item2 + " folder"));
        // An app is added only when fileExists confirms its built path, so the result can hold
        // anywhere from zero to three app entries.
        foreach (var a in new[]
        {
            ("calculator", "Calculator", Path.Combine(folders.System, "calc.exe")),
            ("notepad", "Notepad", Path.Combine(folders.System, "notepad.exe")),
            ("system-settings", "Settings", Path.Combine(folders.Windows, "ImmersiveControlPanel", "SystemSettings.exe")),
        })
            if (fileExists(a.Item3)) items.Add(S(a.Item1, a.Item2, ShortcutKind.Application, a.Item3, "Built-in Windows app"));
        // The merge order Creator, Additions, items decides which entry wins on a repeated id,
        // because seen.Add returns false for any later occurrence and the first is kept. Each
        // result is an active "with" copy. The result holds at most 9 + 30 + 25 + 5 + 3 = 72
        // entries.
        var seen = new HashSet<string>();
        return Creator(folders.Downloads).Concat(Additions).Concat(items)
            .Where(s => seen.Add(s.Id)).Select(s => s with { IsActive = true }).ToList();
    }

    public static List<Shortcut> AddingMissing(IReadOnlyList<Shortcut> items)
    {
        // Works on a copy, so the caller's list is left unchanged.
        var result = items.ToList();
        foreach (var candidate in Additions)
        {
            // Stops once the list holds 128 entries; an input already that long comes back with
            // the same entries.
            if (result.Count >= 128) break;
            if (!result.Any(s => s.Id == candidate.Id || s.Destination.Trim('/') == candidate.Destination.Trim('/')))
                result.Add(candidate with { });
        }
        return result;
    }

    public static List<Shortcut> FromLegacy(IEnumerable<(string? title, string? value)> legacy,
        Func<string, bool> directoryExists, Func<string, bool> fileExists)
    {
        var result = new List<Shortcut>();
        // Converts only the first 128 rows; any later rows are dropped.
        foreach (var row in legacy.Take(128))
        {
            // Control characters are removed before trimming, and an empty result becomes
            // "Shortcut". The 100 cap counts text elements, so a character made of several code
            // points is never split.
            var title = new string((row.title ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (title.Length == 0) title = "Shortcut";
            if (new StringInfo(title).LengthInTextElements > 100)
                title = new StringInfo(title).SubstringByTextElements(0, 100);
            var value = (row.value ?? "").Trim();
            // Each row gets a new lowercase GUID, so converting the same rows twice yields
            // different ids.
            var s = new Shortcut { Id = Guid.NewGuid().ToString().ToLowerInvariant(), Label = title };
            // A value that WebUrl accepts takes priority over the path checks and is stored as its
            // AbsoluteUri.
            if (ShortcutCatalog.WebUrl(value) is { } url)
            {
                s.Kind = ShortcutKind.Web;
                s.Destination = url.AbsoluteUri;
                s.Note = "Your configured destination";
            }
            else if (ShortcutCatalog.ValidPath(value) && System.Text.Encoding.UTF8.GetByteCount(value) <= 16384 && !value.Contains('\0'))
            {
                // An existing directory becomes a folder, and so does a path that is neither an
                // existing file nor has an extension. For example, a missing "D:\Projects" becomes
                // Folder, a missing "D:\tools\app.exe" becomes Application, and an existing file
                // with no extension also becomes Application.
                s.Kind = directoryExists(value) || (!fileExists(value) && Path.GetExtension(value).Length == 0)
                    ? ShortcutKind.Folder : ShortcutKind.Application;
                s.Destination = value;
                s.Note = ShortcutNotes.Selected(s.Kind);
            }
            else
            {
                // Any other value becomes a web entry with an empty destination. Its note repeats
                // the rejected value with NUL characters removed, and an empty value adds no extra
                // text.
                var extra = value.Length == 0 ? "" : " The earlier preview had: " + new string(value.Where(c => c != '\0').ToArray());
                s.Kind = ShortcutKind.Web;
                s.Destination = "";
                // The whole note is capped at 4096 text elements, which may cut off the end of the
                // repeated value.
                s.Note = new StringInfo("Not configured — choose a destination." + extra).LengthInTextElements > 4096
                    ? new StringInfo("Not configured — choose a destination." + extra).SubstringByTextElements(0, 4096)
                    : "Not configured — choose a destination." + extra;
            }
            result.Add(s);
        }
        return result;
    }
}
