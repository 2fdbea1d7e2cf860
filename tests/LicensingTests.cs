/*
 * Checks that license receipts whose signature does not verify never grant packs. A receipt is
 * JSON carrying a base64 payload and a base64 signature. Imports of such receipts return null and
 * save nothing, and receipts already on disk are loaded but grant nothing. A version 2 lease
 * grants only while active and unexpired, and a refresh makes no HTTP request without a verified
 * lease.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CompanionDock;
using Xunit;

public class LicensingTests
{
    /// <summary>
    /// Each call makes a fresh temporary folder, so no test sees receipts saved by another.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("lic-").FullName;

    /// <summary>
    /// The $$ raw string makes double braces the interpolation holes, so the single braces stay
    /// literal JSON.
    /// </summary>
    private static string Receipt(string payload, byte[] signature) =>
        $$"""{"payload":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))}}","signature":"{{Convert.ToBase64String(signature)}}"}""";

    /// <summary>A valid public key whose private half is thrown away, so nothing can sign for it.</summary>
    private static byte[] UnknownKey() => new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(
        new Org.BouncyCastle.Security.SecureRandom()).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// A version 1 payload with no expiry or status, which grants the guardians pack once its
    /// signature checks out.
    /// </summary>
    private const string Grant = """{"version":1,"issuer":"companiondock.example","order":"A-1","grants":["pack:guardians"]}""";

    [Fact]
    public void CustomerShellOwnsNothingFromAForgedReceipt()
    {
        string folder = Folder();
        var collection = Collection.ForCustomer(folder, Edition.LicenseKey!);
        // Sixty-four random bytes have the size of an Ed25519 signature but cannot verify, so
        // Import gives null and the customer collection still lacks the pack.
        Assert.Null(collection.Licenses!.Import(Receipt(Grant, RandomNumberGenerator.GetBytes(64)), Licensing.Now));
        Assert.False(collection.OwnsPack("guardians"));

        var keyed = new LicenseStore(folder, UnknownKey());
        Assert.Null(keyed.Import(Receipt(Grant, RandomNumberGenerator.GetBytes(64)), Licensing.Now));
        // Text that is not receipt JSON is also refused with null rather than an exception.
        Assert.Null(keyed.Import("not a receipt", Licensing.Now));
        // The refused imports leave nothing saved and no grants.
        Assert.Empty(keyed.Saved);
        Assert.Empty(keyed.Grants(Licensing.Now));
    }

    [Fact]
    public void SavedReceiptThatDoesNotVerifyGrantsNothing()
    {
        string folder = Folder();
        // Writes licenses.json directly as a JSON array of receipt strings, without going through
        // Import.
        File.WriteAllText(Path.Combine(folder, "licenses.json"),
            System.Text.Json.JsonSerializer.Serialize(new[] { Receipt(Grant, new byte[64]) }));
        var store = new LicenseStore(folder, UnknownKey());
        // The store keeps the unverified receipt in Saved, but grants come only from receipts that
        // verify.
        Assert.Single(store.Saved);
        Assert.Empty(store.Grants(Licensing.Now));
        Assert.False(store.OwnsPack("guardians", Licensing.Now));
    }

    [Fact]
    public void LeaseEarnsOnlyWhileActiveAndUnexpired()
    {
        string[] grants = ["pack:guardians"];
        // Version 1 grants without lease fields. Version 2 grants only with Status "active" and an
        // expiry after now: 600 > 500 grants, while 500 at time 500, "canceled", or no expiry
        // grants nothing.
        Assert.Equal(grants, new PackGrant(1, Licensing.Issuer, "A", grants).EffectiveGrants(500));
        Assert.Equal(grants, new PackGrant(2, Licensing.Issuer, "A", grants, ExpiresAt: 600, Status: "active").EffectiveGrants(500));
        Assert.Empty(new PackGrant(2, Licensing.Issuer, "A", grants, ExpiresAt: 500, Status: "active").EffectiveGrants(500));
        Assert.Empty(new PackGrant(2, Licensing.Issuer, "A", grants, ExpiresAt: 600, Status: "canceled").EffectiveGrants(500));
        Assert.Empty(new PackGrant(2, Licensing.Issuer, "A", grants, Status: "active").EffectiveGrants(500));
    }

    [Fact]
    public async Task RefreshSendsNothingWithoutAVerifiedLease()
    {
        string folder = Folder();
        var store = new LicenseStore(folder, UnknownKey());
        // Replace puts the unverified receipt under order A-1, and the handler throws if anything
        // is sent.
        store.Replace("A-1", Receipt(Grant, new byte[64]), Licensing.Now);
        var handler = new Served(_ => throw new InvalidOperationException("no request expected"));
        Assert.Equal(0, await store.RefreshDockPass(new HttpClient(handler)));
        Assert.Equal(0, handler.Requests);
    }
}

/// <summary>Serves HTTP answers from a function and counts the requests it gets.</summary>
public sealed class Served(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Bumped on every SendAsync, so a test can assert how many requests went out.
    /// </summary>
    public int Requests;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests++;
        return Task.FromResult(answer(request));
    }
}
