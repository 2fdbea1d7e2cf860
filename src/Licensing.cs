/*
 * Reads signed grant records and decides what they earn. Parse turns payload bytes into a
 * PackGrant and rejects a record whose required or optional fields have the wrong JSON type.
 * PackGrant.EffectiveGrants then filters a lease's grants by its status and expiry, against a time
 * in Unix seconds such as Now gives. Text reads string properties for Parse, and Base64 decodes
 * text to bytes or null. MacId and PackId map a character to the grant strings that own it, and
 * KnownGrants is built from Packs, every character's MAC id and the nika companion.
 */
using System.Security.Cryptography;
using System.Text;

namespace CompanionDock;

/// <summary>
/// A signed grant of character packs and companions. A v1 grant owns its grants list outright;
/// a v2 grant is a lease that earns only while it is active and unexpired.
/// </summary>
public sealed record PackGrant(
    int Version,
    string Issuer,
    string Order,
    string[] Grants,
    // ── v2 fields, all optional so a v1 grant still reads the same ──
    string? Kind = null,
    double? IssuedAt = null,
    double? ExpiresAt = null,
    double? PaidThrough = null,
    bool? CancelAtPeriodEnd = null,
    string? Status = null
)
{
    /// <summary>What this grant actually earns at <paramref name="now"/>.</summary>
    /// <remarks>
    /// A v1 grant answers with its grants list, and a v2 grant earns nothing unless it is
    /// active and its expiry lies after <paramref name="now"/>.
    /// </remarks>
    public string[] EffectiveGrants(double now) => Version == 1
        ? Grants
        : Status == "active" && ExpiresAt > now
            ? Grants
            : [];
}

public static partial class Licensing
{
    /// <summary>Signing identity of the store, carried in every grant.</summary>
    public const string Issuer = "companiondock.example";

    /// <summary>A character's MAC id — the name a grant uses for it.</summary>
    public static string MacId(CharacterInfo c) => c.Name switch
    {
        "Astra" => "companionBlue",
        "Comet" => "alienBot2",
        "Torq" => "alienBot3",
        _ => c.Folder,              // every other member's folder IS its MAC id
    };

    /// <summary>The id of the pack a character belongs to, found by the pack's name.</summary>
    public static string PackId(CharacterInfo c) => Packs.First(p => p.Pack == c.Pack).Id;

    /// <summary>Every character that belongs to <paramref name="packId"/>.</summary>
    public static IEnumerable<CharacterInfo> Members(string packId) => Characters.All.Where(c => PackId(c) == packId);

    /// <summary>
    /// Current Unix time in seconds, with milliseconds kept as a fraction: 1,234 ms after the epoch
    /// reads as 1.234. Lease expiries are compared against this scale.
    /// </summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Returns the property's string value, or null when the property is missing or holds any other
    /// JSON kind, so a numeric issuer counts as absent.
    /// </summary>
    static string? Text(System.Text.Json.JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;

    static byte[]? Base64(string text)
    {
        // Decoded base64 is never longer than its text, so a buffer of text.Length always fits,
        // and invalid base64 gives null instead of throwing.
        var raw = new byte[text.Length];
        // Trims the buffer to the bytes actually written; for example, eight characters decode to
        // at most six bytes.
        return Convert.TryFromBase64String(text, raw, out var written) ? raw[..written] : null;
    }

    /// <summary>The grant record, read leniently: unknown properties are ignored, never fatal.</summary>
    static PackGrant? Parse(byte[] payload)
    {
        // Malformed JSON throws JsonException here instead of returning null; only well-formed
        // JSON with the wrong shape gives null.
        using var doc = System.Text.Json.JsonDocument.Parse(payload);
        var root = doc.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

        // version must be a JSON number that fits an int: 2 passes, while 2.5 or a quoted "2"
        // rejects the grant.
        if (!root.TryGetProperty("version", out var vElement)
            || vElement.ValueKind != System.Text.Json.JsonValueKind.Number
            || !vElement.TryGetInt32(out var version)) return null;

        var issuer = Text(root, "issuer");
        var order = Text(root, "order");
        // issuer and order are both required strings, and order is the key under which stored
        // receipts replace one another.
        if (issuer is null || order is null) return null;

        // grants must be an array holding only strings; an empty array is accepted and earns
        // nothing.
        if (!root.TryGetProperty("grants", out var gElement)
            || gElement.ValueKind != System.Text.Json.JsonValueKind.Array
            || gElement.EnumerateArray().Any(e => e.ValueKind != System.Text.Json.JsonValueKind.String)) return null;

        // A v2 field present with the wrong type makes the grant unreadable; null counts as absent.
        bool Field(string name, System.Text.Json.JsonValueKind kind, out System.Text.Json.JsonElement v) =>
            !root.TryGetProperty(name, out v) || v.ValueKind == System.Text.Json.JsonValueKind.Null
            || v.ValueKind == kind || (kind == System.Text.Json.JsonValueKind.True && v.ValueKind == System.Text.Json.JsonValueKind.False);

        // An absent field and an explicit null both pass Field, leaving v at the default Undefined
        // kind or at Null, and Kind and Number below map either one to a C# null. For
        // cancelAtPeriodEnd, passing True accepts both true and false.
        if (!Field("kind", System.Text.Json.JsonValueKind.String, out var jKind)
            || !Field("status", System.Text.Json.JsonValueKind.String, out var jStatus)
            || !Field("cancelAtPeriodEnd", System.Text.Json.JsonValueKind.True, out var jCancel)) return null;
        if (!Field("issuedAt", System.Text.Json.JsonValueKind.Number, out var jIssued)
            || !Field("expiresAt", System.Text.Json.JsonValueKind.Number, out var jExpires)
            || !Field("paidThrough", System.Text.Json.JsonValueKind.Number, out var jThrough)) return null;

        double? Number(System.Text.Json.JsonElement e) => e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetDouble() : null;
        string? Kind(System.Text.Json.JsonElement e) => e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
        // The null-forgiving GetString holds because every grants element was checked above to be
        // a string.
        return new PackGrant(
            version, issuer, order,
            gElement.EnumerateArray().Select(e => e.GetString()!).ToArray(),
            Kind(jKind), Number(jIssued), Number(jExpires), Number(jThrough),
            jCancel.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? jCancel.GetBoolean() : null,
            Kind(jStatus));
    }

    /// <summary>
    /// Reads a receipt <c>{ "payload": base64, "signature": base64 }</c> and returns its grant when
    /// the Ed25519 signature over the exact payload bytes checks out against
    /// <paramref name="publicKey"/>, the grant names this store as its issuer, and it was not
    /// issued after <paramref name="now"/>. Anything else, malformed text included, gives null.
    /// Whether the grant still earns is left to <see cref="PackGrant.EffectiveGrants"/>.
    /// </summary>
    public static PackGrant? Verify(string text, byte[] publicKey, double now)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || Text(root, "payload") is not { } p || Text(root, "signature") is not { } s
                || Base64(p) is not { } payload || Base64(s) is not { } signature
                || publicKey.Length != Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters.KeySize
                || signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize) return null;
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey));
            verifier.BlockUpdate(payload, 0, payload.Length);
            if (!verifier.VerifySignature(signature)) return null;
            var grant = Parse(payload);
            return grant is not null && grant.Issuer == Issuer && !(grant.IssuedAt > now) ? grant : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Every pack in order: its id and its display name.</summary>
    public static readonly IReadOnlyList<(string Id, string Pack)> Packs =
    [
        ("robots", "Bolt Brigade"),
        ("guardians", "Wildwood Wardens"),
        ("jewels", "Prism Prowlers"),
        ("toybox-renegades", "Toy Box Renegades"),
        ("ghost-pirates", "Phantom Plunder"),
        ("anime-battle", "Starfall Heroes"),
        ("sugar-rush", "Sugar Rush Rebels"),
        ("haunted-harvest", "Haunted Harvest"),
        ("dinosaur-battle", "Jurassic Rascals"),
        ("culinary-crimes", "Culinary Crimes"),
        ("sea-misfits", "Sea Misfits"),
    ];

    /// <summary>
    /// Grant strings the dock recognises: one per pack in <see cref="Packs"/>, one per
    /// character's MAC id, and the extra welcome companion.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownGrants =
        Packs.Select(p => "pack:" + p.Id)
             .Concat(Characters.All.Select(c => "companion:" + MacId(c)))
             .Append("companion:nika")
             .ToHashSet(StringComparer.Ordinal);
}
