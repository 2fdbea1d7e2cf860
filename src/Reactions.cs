/*
 * Turns a dock button into a robot reaction. ServiceRole checks the button's label and destination
 * against an ordered list of services and yields an "action-…" role, and PackRole uses a brand's
 * own art role first, falling back to ServiceRole. RobotPose turns a role into a numbered variant
 * for Astra, Comet and Halo, stepping through variants with a counter dictionary the caller keeps
 * between presses. RobotPoses calls RobotPose repeatedly with fresh counters to list every pose a
 * robot can show. PressFrame and PressesButton time and gate the button-press clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionDock;

/// <summary>Which robot plays which dance, and when a dock button is pressed. Pure logic.</summary>
public static class Reactions
{
    /// <summary>How long a reaction is held.</summary>
    public const double HoldSeconds = 2.50;
    /// <summary>The finger press at the start of the clip.</summary>
    public const double PressSeconds = 0.95;

    /// <summary>Frame 0 through 4: rest, press, descent, impact, recover.</summary>
    public static int PressFrame(double t)
        => t < 0.14 ? 0 : t < 0.28 ? 1 : t < 0.46 ? 2 : t < 0.65 ? 3 : 4;

    /// <summary>Only Torq, Nova and Halo press a button, and only for an action role.</summary>
    public static bool PressesButton(string name, string role)
        => (name is "Torq" or "Nova" or "Halo") && role.StartsWith("action-", StringComparison.Ordinal);

    private static bool Host(string host, params string[] domains)
        => domains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));

    /// <summary>Maps a button's label and destination to an action role by the first matching
    /// name or host, falling back to email, then browser, then app; null when nothing matches.</summary>
    public static string? ServiceRole(string label, string destination)
    {
        // Labels are compared whole after trimming and lowercasing, so "Music" matches but "My
        // Music" does not.
        string name = label.Trim().ToLowerInvariant();
        destination = destination.Trim();
        string? lastPathComponent = destination
            .Split('/', '\\')
            .LastOrDefault(s => s.Length > 0)?
            .ToLowerInvariant();
        // Only the last extension is stripped, and only when the dot is not the first character:
        // "chrome.exe" becomes "chrome", while ".config" stays whole.
        int lastDot = lastPathComponent?.LastIndexOf('.') ?? -1;
        string? appBasename = lastPathComponent is null
            ? null
            : lastDot > 0 ? lastPathComponent[..lastDot] : lastPathComponent;
        // An empty destination leaves the last two candidates as "", which no value list contains.
        string[] names = [name, lastPathComponent ?? "", appBasename ?? ""];

        // True when any of the label, the last segment or its basename equals one of the listed
        // values exactly.
        bool Named(string[] values) => names.Any(values.Contains);
        // When parsing fails, uri stays null, so the scheme and host are empty and only the name
        // checks can match.
        Uri.TryCreate(destination, UriKind.Absolute, out Uri? uri);
        string scheme = uri?.Scheme.ToLowerInvariant() ?? "";
        // The host is read only for http and https, which can only be the scheme when parsing
        // succeeded, so a mailto or file destination has no host.
        string host = scheme is "http" or "https" ? uri!.Host.ToLowerInvariant() : "";

        // The first match wins, so specific services come before broader ones:
        // "studio.youtube.com" also ends with ".youtube.com" and would be taken as plain YouTube
        // if that check came first, and the same holds for the business hosts ahead of Facebook.
        if (Named(["downloads"])) return "action-downloads";
        if (Named(["images", "pictures", "photos"])) return "action-images";
        if (Named(["videos", "movies"])) return "action-videos";
        if (Named(["music", "suno", "spotify", "apple music"]) || Host(host, "suno.com", "spotify.com", "music.apple.com"))
            return "action-music";
        if (Named(["tiktok"]) || Host(host, "tiktok.com")) return "action-tiktok";
        if (Named(["youtube studio"]) || Host(host, "studio.youtube.com")) return "action-youtube-studio";
        if (Named(["meta business suite", "meta business"]) || Host(host, "business.facebook.com", "business.meta.com"))
            return "action-meta";
        if (Named(["facebook", "fb"]) || Host(host, "facebook.com", "fb.com")) return "action-facebook";
        if (Named(["youtube"]) || Host(host, "youtube.com", "youtu.be")) return "action-youtube";
        if (Named(["instagram"]) || Host(host, "instagram.com")) return "action-instagram";
        if (Named(["x", "twitter"]) || Host(host, "x.com", "twitter.com")) return "action-x";
        if (Named(["pinterest", "pintrest"]) || Host(host, "pinterest.com")) return "action-pinterest";
        if (Named(["mallary"]) || Host(host, "mallary.io", "mallary.ai")) return "action-mallary";
        if (Named(["discord"]) || Host(host, "discord.com", "discord.gg")) return "action-discord";
        if (Named(["twitch"]) || Host(host, "twitch.tv")) return "action-twitch";
        if (Named(["snapchat", "snap chat"]) || Host(host, "snapchat.com")) return "action-snapchat";
        if (Named(["linkedin"]) || Host(host, "linkedin.com")) return "action-linkedin";
        if (Named(["whatsapp"]) || Host(host, "whatsapp.com")) return "action-whatsapp";
        if (Named(["canva"]) || Host(host, "canva.com")) return "action-canva";
        if (Named(["capcut"]) || Host(host, "capcut.com")) return "action-capcut";
        if (Named(["obs", "obs studio"]) || Host(host, "obsproject.com")) return "action-obs";
        // Mail hosts must match exactly, not as subdomains, unlike the Host checks above.
        if (scheme == "mailto"
            || Named(["email", "mail", "gmail", "outlook", "apple mail", "thunderbird", "spark"])
            || new[] { "mail.google.com", "outlook.live.com", "outlook.office.com", "outlook.office365.com",
                       "mail.yahoo.com", "mail.proton.me" }.Contains(host))
            return "action-email";
        // Any web address that no service claimed lands here, so every http or https destination
        // gets at least the browser role.
        if (scheme is "http" or "https"
            || Named(["browser", "safari", "google chrome", "chrome", "firefox", "microsoft edge", "edge",
                    "brave browser", "arc"]))
            return "action-browser";
        // The segment was lowercased, so "Tool.EXE" also counts as an app.
        if (lastPathComponent is not null
            && (lastPathComponent.EndsWith(".app", StringComparison.Ordinal)
                || lastPathComponent.EndsWith(".exe", StringComparison.Ordinal)
                || lastPathComponent.EndsWith(".lnk", StringComparison.Ordinal)))
            return "action-app";
        // A folder such as "C:\Work" or a document such as "notes.txt" reaches this point.
        return null;
    }

    /// <summary>The brand's own role when the dock has shortcut art for it, otherwise the
    /// service role, otherwise the generic app role.</summary>
    public static string PackRole(string brand, Func<string, bool> hasShortcutArt, string label, string destination)
    {
        // Turns brand names into the slugs that the shortcut art uses; any other brand is used as
        // its own slug.
        string slug = brand switch
        {
            "lemonsqueezy" => "lemon-squeezy",
            "mistral" => "le-chat",
            "meta" => "meta-business-suite",
            "obs" => "obs-studio",
            _ => brand
        };
        // For brand "obs" with art for "obs-studio", this returns "action-obs-studio", which has
        // no entry in Variants, so RobotPose leaves it plain.
        return hasShortcutArt(slug) ? "action-" + slug : ServiceRole(label, destination) ?? "action-app";
    }

    /// <summary>How many numbered variants each service's action role has.</summary>
    public static readonly IReadOnlyDictionary<string, int> Variants = new Dictionary<string, int>
    {
        ["music"] = 4,
        ["images"] = 6, ["videos"] = 6, ["downloads"] = 6,
        ["pinterest"] = 6,
        ["x"] = 6,
        ["mallary"] = 5,
        ["instagram"] = 8,
        ["facebook"] = 6,
        ["snapchat"] = 6,
        ["youtube-studio"] = 6,
        ["youtube"] = 5,
        ["obs"] = 6,
        ["discord"] = 6,
        ["twitch"] = 6,
        ["meta"] = 6,
    };

    /// <summary>Every service with an action role, in the order the cascade checks them.</summary>
    public static readonly string[] Services =
    [
        "downloads", "images", "videos", "music", "tiktok", "youtube-studio", "meta", "facebook",
        "youtube", "instagram", "x", "pinterest", "mallary", "discord", "twitch", "snapchat",
        "linkedin", "whatsapp", "canva", "capcut", "obs", "email", "browser", "app",
    ];

    /// <summary>A service keeps its own numbered variants, e.g. <c>action-music-4</c>, stepped
    /// round-robin through <paramref name="counters"/>. Astra and Comet use every service's
    /// variants; Halo has a few for YouTube and YouTube Studio; every other face keeps the plain role.</summary>
    public static string RobotPose(string name, string role, IDictionary<string, int> counters)
    {
        // Only Torq has a TikTok dance; every other face shows the browser instead.
        if (role == "action-tiktok" && name != "Torq") role = "action-browser";
        // Roles without the "action-" prefix pass through untouched.
        if (!role.StartsWith("action-", StringComparison.Ordinal)) return role;
        // Drops the seven characters of "action-", leaving the key that Variants uses.
        string service = role[7..];
        // Zero means the face has no variants for this service, including every face other than
        // Astra, Comet and Halo.
        int available = (name is "Astra" or "Comet") && Variants.TryGetValue(service, out int own) ? own
            : name == "Halo" && service == "youtube-studio" ? 4
            : name == "Halo" && service == "youtube" ? 2
            : 0;
        // Torq asked for TikTok gets here, because no face has TikTok variants, and keeps
        // "action-tiktok".
        if (available == 0) return role;
        // The stored value is the next zero-based step, kept per role so each service cycles on
        // its own.
        int step = counters.TryGetValue(role, out int stored) ? stored : 0;
        // For Astra on music (4 variants), successive calls return -1, -2, -3, -4, then -1 again
        // as the counter runs 1, 2, 3, 0.
        counters[role] = (step + 1) % available;
        return $"{role}-{step + 1}";
    }

    /// <summary>Every dance a robot can perform: its per-service variants, and for the robots
    /// that press, the five button clicks.</summary>
    public static IEnumerable<string> RobotPoses(string name)
    {
        // An ordinal sorted set drops the repeats that wrapping counters produce and gives a
        // stable order.
        SortedSet<string> poses = new(StringComparer.Ordinal);
        foreach (string service in Services)
        {
            // Fresh counters for each service, so each service starts at variant 1.
            Dictionary<string, int> counters = [];
            // Eight rounds match the largest variant count (instagram), so every variant is
            // reached; services with fewer variants wrap, and the repeats collapse in the set.
            for (int round = 0; round < 8; round++) poses.Add(RobotPose(name, "action-" + service, counters));
        }
        // Torq, Nova and Halo also press a button, in five clicks.
        if (name is "Torq" or "Nova" or "Halo")
            for (int press = 1; press <= 5; press++) poses.Add("action-click-" + press);
        // A face with no variants, such as Torq, gets one plain role per service, except that
        // TikTok stays "action-tiktok" only for Torq.
        return poses;
    }
}
