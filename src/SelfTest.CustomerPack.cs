/*
 * Runs an end-to-end customer scenario for one content pack. It builds a zip of the guardians
 * resources with a pack.json of per-file hashes and serves those bytes from an in-memory PackHost.
 * It then replaces the app's collection with a customer collection that trusts a freshly generated
 * public key, and drives MyPacksWindow through license import, install and removal. After each
 * stage it passes companions, menus, dock designs and Settings to the check callback. All app
 * state it changes is captured first and restored afterwards, even when a stage throws, and only
 * then is the captured exception rethrown.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CompanionDock;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ImageSource = System.Windows.Media.ImageSource;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Vector = System.Windows.Vector;

namespace CompanionDock;

static partial class SelfTest
{
    static async Task Paths2(App app, string output, Action<string, Window[]> save, Checker check)
    {
        // Every pause of this scenario is a plain delay of the given number of seconds.
        static Task WaitAsync(double seconds) => Wait(seconds);
        // A new key pair is made on every run; below, only its encoded public key is used, as the
        // customer collection's trust value.
        var e = new Ed25519KeyPairGenerator();
        e.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = e.GenerateKeyPair();
        var trust = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        var source = Path.Combine(PackAssets.Root, "Packs", "guardians", "Resources");
        // Keys are paths relative to the source folder with forward slashes, so they match both
        // the "Resources/" entry names and the file list written into pack.json.
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(source, f).Replace('\\', '/'), f => f);
        var zip = Path.Combine(output, "my-packs-guardians.zip");
        // ZipArchiveMode.Create will not open a file that already exists, so a zip left by an
        // earlier run is deleted first.
        if (File.Exists(zip)) File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // The manifest maps each relative path to the Hash of that file's bytes, and its id
            // and version match the DownloadablePack built below.
            using (var stream = archive.CreateEntry("pack.json").Open())
                JsonSerializer.Serialize(stream, new
                {
                    id = "guardians",
                    version = 1,
                    files = files.ToDictionary(f => f.Key, f => Hash(File.ReadAllBytes(f.Value)))
                });
            foreach (var (name, path) in files)
                archive.CreateEntryFromFile(path, "Resources/" + name, CompressionLevel.NoCompression);
        }
        // The hash and length of the finished archive describe the download, and the last two
        // arguments total the unpacked bytes and the file count. The install later passes PackHost
        // to HttpClient as its handler, so requests for the URL are answered with these bytes.
        var bytes = File.ReadAllBytes(zip);
        var pack = new DownloadablePack("guardians", 1, "https://updates.example/packs/self-test-guardians.zip",
            Hash(bytes), bytes.Length, files.Values.Sum(f => new FileInfo(f).Length), files.Count, null);
        var host = new PackHost(bytes);
        var root = Path.Combine(output, "customer");
        Directory.CreateDirectory(root);
        // Everything captured from here down to the dock members is put back in the cleanup after
        // the try block.
        var saved = app.Collection;
        var restarts = 0;
        var restart = app.RestartHook;
        List<string> notices = [];
        var enabled = app.State.Companions.ToDictionary(p => p.Name, p => p.Enabled);
        var design = app.State.Dock.Design;
        var shape = DockDesign.For("Bastion");
        var members = app.State.Dock.MembersFor(shape);
        var scarecrow = DockDesign.For("Scarecrow Captain");
        var team = DockDesign.Find("team");
        var battle = DockDesign.Find("cloud-battle");
        MyPacksWindow? open = null;
        // Holds any exception from the scenario, so the restore steps still run before it is
        // rethrown.
        object? pending = null;
        try
        {
            // Restarts are only counted, notices are recorded so the tests can compare them, and
            // every confirmation is answered yes.
            app.RestartHook = () => restarts++;
            MyPacksWindow.Notice = (_, text) => notices.Add(text);
            MyPacksWindow.Confirm = (_, _) => true;
            // startup with nobody out
            foreach (var p in app.State.Companions) p.Enabled = p.Name is "Astra" or "Bastion";
            // The lookup returns the same guardians pack for any name it is asked about.
            app.Collection = Collection.ForCustomer(root, trust, name => pack);
            app.Collection.Apply();
            app.RebuildCompanions();
            await WaitAsync(0.8);
            // A missing dock (null) counts as empty, the same as a dock with no seats.
            var nobody = app.Companions.Count == 0 && (app.Dock?.SeatWindows.Count is null or 0);
            var choosable = await app.DockDesignsChoosableAsync(team, battle);
            // In the results, true means choosable, false means shown but refused, and null means
            // not offered. Here the Starter team dock must be choosable and the cloud-battle dock
            // absent.
            var afterClient = choosable[0] == true && choosable[1] is null;
            open = new MyPacksWindow(app, false);
            open.Show();
            await WaitAsync(0.4);
            var shown = open.Rows.Contains("Wildwood Wardens — Import license to unlock")
                     && open.Rows.Contains("Bolt Brigade — Import license to unlock")
                     && open.Rows.Contains("Culinary Crimes — Coming Soon");
            // SequenceEqual also requires that there were no earlier notices: the empty object
            // must yield null and exactly one "No license imported".
            var refuses = open.Import("{}") is null && notices.SequenceEqual(["No license imported"]);
            var imported = open.Import(License("pack:guardians"));
            // Owning the pack is not enough: Bastion must stay unavailable until the art is
            // installed.
            var owned = imported is not null && open.Selected == "guardians"
                     && open.Rows.Any(r => r.StartsWith("Wildwood Wardens — Owned · ")) && !app.Collection.Available("Bastion");
            open.UpdateLayout();
            await WaitAsync(0.4);
            save("135-my-packs-owned", [open]);
            check("a customer starts with nobody out, the packs locked (Culinary Crimes coming soon), only the Starter docks choosable in the gallery and no themed docks shown; My Packs refuses a file that isn't a license, and a purchase license unlocks its pack for download",
                nobody && afterClient && shown && refuses && owned,
                $"nobody {nobody}, Starter/Cloud choosable {choosable[0]}/{choosable[1]}, locked {shown}, refused {refuses}, owned {owned}; rows: {string.Join(" | ", open.Rows)}");
            // installing downloads, checks and lists the signed pack; the art is then there
            var installed = await open.Install("guardians", new HttpClient(host));
            // A rebuild is needed because the restart hook only counts restarts.
            app.RebuildCompanions();
            await WaitAsync(1.0);
            var fox = app.Companion("Bastion");
            // The first static Bastion file must resolve inside the customer root, which proves
            // the art is drawn from the download and not from the program folder.
            var art = PackAssets.Resolve(files.Keys.First(k => k.StartsWith("Characters/bastion/static/", StringComparison.Ordinal)));
            check("installing downloads the pack from the pack host, checks it, lists it as installed and asks to restart; then the Wildwood Wardens are here, drawn from the download, and Astra (not owned) isn't",
                installed && restarts == 1 && host.Asked == 1 && open.Rows.Contains("Wildwood Wardens — Installed")
                && fox is not null && fox.IsVisible && app.Companion("Astra") is null && art.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && File.Exists(art),
                $"installed {installed}, restarts {restarts}, asked {host.Asked}, row {open.Rows.FirstOrDefault(r => r.StartsWith("Wildwood"))}, Bastion {fox?.IsVisible}, Astra {app.Companion("Astra") is not null}, art {File.Exists(art)} {art}");
            fox!.FillMenuForTest();
            var addOff = fox.Menu.Items.OfType<MenuItem>()
                .Any(i => i.Header as string == "Add Companions…");
            // Sidekick choices are excluded, and the remaining packs are deduplicated, so the list
            // should hold just one name.
            var offered = addOff ? fox.AddChoices().Where(c => !c.Sidekick).Select(c => c.Pack).Distinct().ToList() : [];
            // The Haunted Harvest design is not owned, so this request must leave the current
            // design unchanged.
            app.SetDockDesign(scarecrow.Key, false);
            var starterIntact = app.State.Dock.Design != scarecrow.Key;
            // Astra is added to Bastion's dock on purpose, so the seating check can show that
            // companions who are not available are skipped.
            app.State.Dock.SetMember(shape, "Astra", true);
            app.SetDockDesign(shape.Key, false);
            await WaitAsync(1.2);
            var seated = app.Dock?.SeatWindows.Select(w => w.Profile.Name).ToList() ?? [];
            save("136-my-packs-installed", app.Dock is DockWindow dock ? new Window[] { dock } : []);
            var shelves = await app.DockDesignsChoosableAsync(scarecrow, shape, battle, team);
            // These expectations follow the order of the arguments: scarecrow refused, Bastion's
            // dock choosable, cloud-battle not offered, team choosable.
            var holds = shelves[0] == false && shelves[1] == true && shelves[2] is null && shelves[3] == true;
            app.ShowSettings();
            await WaitAsync(0.8);
            // First throws if Settings did not open, and the catch below stores that exception in
            // pending.
            var dialog = app.Windows.OfType<SettingsWindow>().First();
            var designs = dialog.DockDesignKeysForTest;
            dialog.Close();
            await WaitAsync(0.3);
            check("menus and docks hold only the companions here: Add Companions… offers the Wildwood Wardens alone (besides the development build's Sidekicks), their dock seats Bastion but not Astra, the Haunted Harvest's dock is greyed out in the gallery and can't be chosen, and the shelved themed docks are in neither the gallery nor Settings",
                offered.SequenceEqual(["Wildwood Wardens"]) && seated.Contains("Bastion") && !seated.Contains("Astra")
                && starterIntact && holds && !designs.Contains("cloud-battle") && !designs.Overlaps(Collection.Shelved)
                && designs.Contains("team") && designs.Contains(shape.Key),
                $"Add Companion: {string.Join(", ", offered)}; seated: {string.Join(", ", seated)}; Haunted dock refused {starterIntact}; choosable Haunted/Wardens/Cloud/Starter {string.Join("/", shelves)}");
            // the human removes the art: the purchase stays and the companions wait
            var removed = open.Remove("guardians");
            // After removal the license stays, so the row must still read Owned while every
            // companion is gone.
            app.RebuildCompanions();
            await WaitAsync(0.6);
            check("removing the pack's art keeps the purchase, asks to restart, and takes the companions away",
                removed && restarts == 2 && app.Collection.OwnsPack("guardians") && !app.Collection.Available("Bastion")
                && app.Companions.Count == 0 && open.Rows.Any(r => r.StartsWith("Wildwood Wardens — Owned · ")),
                $"removed {removed}, restarts {restarts}, companions {app.Companions.Count}");
        }
        catch (Exception e2) { pending = e2; }
        // These restore steps run whether or not the scenario threw, and the window is closed
        // before the original collection is reapplied.
        open?.Close();
        app.Collection = saved;
        saved.Apply();
        app.RestartHook = restart;
        MyPacksWindow.Notice = null;
        MyPacksWindow.Confirm = null;
        foreach (var p in app.State.Companions) p.Enabled = enabled[p.Name];
        // Clearing Bastion's member entry and re-adding the captured members undoes the Astra
        // addition made above.
        app.State.Dock.Members.Remove(shape.Key);
        foreach (var key in members) app.State.Dock.SetMember(shape, key, true);
        app.SetDockDesign(design, true);
        app.RebuildCompanions();
        await WaitAsync(1.0);
        // The exception is rethrown with its original stack trace only after the restore is done,
        // in which case the final check is skipped.
        if (pending is Exception reason) ExceptionDispatchInfo.Capture(reason).Throw();
        // The restored development collection must list 55 characters, have no installed pack, and
        // resolve Bastion's art outside the customer root.
        check("the development collection is back: every companion here and the art beside the program",
            app.Collection.AvailableCharacters.Count() == 55 && PackAssets.InstalledPack is null
            && !PackAssets.Resolve(files.Keys.First(k => k.StartsWith("Characters/bastion/static/", StringComparison.Ordinal)))
                .StartsWith(root, StringComparison.OrdinalIgnoreCase), "");
    }
}
