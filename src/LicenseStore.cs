/*
 * Keeps the buyer's receipts in licenses.json and serves the grant set they earn. Reload verifies
 * each saved receipt with the public key, caches the union of effective grants in active, and
 * records the soonest future expiry in nextExpiry. Grants reloads once the clock reaches that
 * expiry, and Owns and OwnsPack read through Grants. Import and the lease refresh both store
 * receipts through Replace, which keeps one receipt per order, rewrites the file and reloads.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CompanionDock;

// ── pack licensing ──────────────────────────────────────────────────────────────────────
//
// A buyer's store receipt is a signed, offline-verifiable ownership record:
//     { "payload": <base64 of the exact grant JSON bytes>, "signature": <base64 signature> }
// Receipts are verified against the public key handed to the store, saved, and read back
// as the set of grants the buyer owns.

/// <summary>
/// Licenses the dock knows about, and what they own.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>Where accepted receipts persist, one JSON string per receipt.</summary>
    readonly string file;

    /// <summary>The verifying key; without one nothing is granted.</summary>
    readonly byte[]? publicKey;

    /// <summary>
    /// Grant strings earned at the last Reload; each Reload swaps in a new set rather than editing
    /// this one.
    /// </summary>
    HashSet<string> active = new();

    /// <summary>
    /// The next moment an accepted receipt reaches its own expiry — double.MaxValue when
    /// none can. Reading grants at or past it re-verifies the saved set.
    /// </summary>
    double nextExpiry;

    public LicenseStore(string folder, byte[]? publicKey)
    {
        file = Path.Combine(folder, "licenses.json");
        this.publicKey = publicKey;
        Reload();
    }

    /// <summary>
    /// Re-verifies every stored receipt at <paramref name="at"/> (or now) and rebuilds the
    /// active grant set.
    /// </summary>
    public void Reload(double? at = null)
    {
        var now = at ?? Licensing.Now;
        // No key → grant nothing.
        var grants = publicKey is null
            ? new List<PackGrant>()
            : Saved.Select(t => Licensing.Verify(t, publicKey, now)).OfType<PackGrant>().ToList();

        // Only expiries still ahead count: with leases expiring at 100 and 200 and now at 150,
        // nextExpiry is 200. When no expiry lies ahead it stays double.MaxValue, so Grants never
        // reloads on its own.
        nextExpiry = grants.Select(g => g.ExpiresAt).OfType<double>()
            .Where(e => e > now).DefaultIfEmpty(double.MaxValue).Min();
        // Grants from all receipts are unioned, so a pack owned through one receipt stays owned
        // when a lease in another lapses.
        active = grants.SelectMany(g => g.EffectiveGrants(now)).ToHashSet();
    }

    /// <summary>Does <paramref name="c"/> belong to a pack the buyer owns?</summary>
    public bool Owns(CharacterInfo c, double now)
    {
        var owned = Grants(now);
        // Either a companion grant for the character's MAC id or a pack grant for its pack is
        // enough.
        return owned.Contains("companion:" + Licensing.MacId(c))
            || owned.Contains("pack:" + Licensing.PackId(c));
    }

    /// <summary>
    /// Does the buyer own any member of <paramref name="packId"/>?
    /// </summary>
    public bool OwnsPack(string packId, double now) =>
        Licensing.Members(packId).Any(c => Owns(c, now));

    /// <summary>
    /// Verifies a pasted or opened grant and keeps it. An unverifiable grant is refused silently.
    /// </summary>
    /// <returns>The grant, or null when it does not verify.</returns>
    public PackGrant? Import(string text, double now)
    {
        // Without a key every import is refused; an accepted receipt is filed under the order it
        // verifies to.
        if (publicKey is null || Licensing.Verify(text, publicKey, now) is not { } grant) return null;
        Replace(grant.Order, text, now);
        return grant;
    }

    /// <summary>
    /// Stores <paramref name="text"/> as the sole receipt for its order: latest wins.
    /// </summary>
    /// <remarks>No other order's receipt is disturbed.</remarks>
    public void Replace(string order, string text, double now)
    {
        // Drops saved receipts that verify to the same order, then appends the new text, so
        // re-importing an order supersedes its older receipt. A receipt that does not verify at
        // now has no order here and is kept, and with no key nothing is dropped.
        var kept = Saved
            .Where(t => publicKey is null
                || Licensing.Verify(t, publicKey, now)?.Order != order)
            .Append(text)
            .ToList();

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes the receipts as a JSON array of strings, the same shape Saved reads back.
        AtomicFile.Write(JsonSerializer.SerializeToUtf8Bytes(kept), file);
        Reload(now);
    }

    /// <summary>
    /// The saved receipts, exactly as stored — empty when the file is missing or unreadable.
    /// </summary>
    public IReadOnlyList<string> Saved
    {
        get
        {
            try
            {
                // Reads the file fresh on every access; a file holding JSON null also gives an
                // empty list.
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? [] : [];
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// The current grant set. Once <paramref name="now"/> reaches the next receipt's expiry
    /// the saved receipts are verified again first.
    /// </summary>
    public IReadOnlySet<string> Grants(double now)
    {
        // Expiry is checked lazily: with nextExpiry at 200, Grants(199) returns the cached set,
        // while Grants(200) reloads, and a lease expiring at 200 stops earning because
        // EffectiveGrants needs an expiry after now.
        if (now >= nextExpiry)
        {
            Reload(now);
        }
        return active;
    }

    // ── lease refresh ───────────────────────────────────────────────────────────────────
    public static readonly Uri RefreshAddress =
        new("https://purchases.example/api/subscription/refresh");

    /// <summary>
    /// Renews every saved v2 lease once. Failure is silent: a lease that is not renewed
    /// stays as it is.
    /// </summary>
    /// <returns>How many leases were renewed.</returns>
    public async Task<int> RefreshDockPass(HttpClient http, System.Threading.CancellationToken cancel = default)
    {
        // Without a key no lease can verify, so no request is sent.
        if (publicKey is null) return 0;

        var now = Licensing.Now;
        var renewed = 0;

        // Takes a snapshot, because Replace rewrites the file while the loop runs.
        foreach (var text in Saved.ToList())
        {
            var lease = Licensing.Verify(text, publicKey, now);
            // Receipts that fail verification and v1 grants are skipped; only leases are sent for
            // renewal.
            if (lease is null || lease.Version != 2) continue;

            // The payload and signature cross the wire verbatim; re-serializing them would
            // break the signature.
            using var envelope = JsonDocument.Parse(text);
            var root = envelope.RootElement;
            // The request carries the stored payload and signature strings unchanged, plus every
            // pack grant the dock knows.
            var body = JsonSerializer.Serialize(new
            {
                license = new
                {
                    payload = root.GetProperty("payload").GetString()!,
                    signature = root.GetProperty("signature").GetString()!,
                },
                supportedPacks = Licensing.Packs.Select(p => "pack:" + p.Id),
            });

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, RefreshAddress)
                { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                // Each attempt is limited to 7 seconds and also stops when the caller cancels.
                using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(TimeSpan.FromSeconds(7));

                using var response = await http.SendAsync(request, timeout.Token);
                // 200 only.
                if (response.StatusCode != System.Net.HttpStatusCode.OK) continue;

                var reply = await response.Content.ReadAsByteArrayAsync(timeout.Token);
                // Replies of 65,536 bytes or more are ignored.
                if (reply.Length >= 65536) continue;

                using var doc = JsonDocument.Parse(reply);
                if (!doc.RootElement.TryGetProperty("license", out var l) || l.ValueKind != JsonValueKind.Object) continue;

                // Never trust a 200 blindly: verify exactly what came back, and only a
                // v2 lease for the SAME order replaces the lease we already hold.
                var raw = l.GetRawText();
                // The reply is verified at the current time, not at the loop's start, and must be
                // a v2 lease for the same order; anything else leaves the held lease in place.
                if (Licensing.Verify(raw, publicKey, Licensing.Now) is { } renewedLease
                    && renewedLease.Version == 2 && renewedLease.Order == lease.Order)
                { Replace(lease.Order, raw, Licensing.Now); renewed++; }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or JsonException or IOException)
            { /* try again next time — the lease still held here is kept */ }
        }
        // Counts only leases that were replaced, so 0 can mean there were no leases, no key, or
        // that every attempt failed.
        return renewed;
    }
}
