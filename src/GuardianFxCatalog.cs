/*
 * Loads the effect manifest once and serves effects by id, with Find returning null for an unknown
 * id. Without a ManifestPath, an empty dictionary is returned and nothing is cached.
 */
using System.IO;

namespace CompanionDock;

public static class GuardianFxCatalog
 {
     static Dictionary<string, GuardianFx>? effects;
     // Settable so the tests can point at a fixture manifest.
     public static string? ManifestPath { get; set; }
     public static IReadOnlyDictionary<string, GuardianFx> Effects
     {
         get
         {
             if (effects is not null) return effects;
             if (ManifestPath is not { } path) return new Dictionary<string, GuardianFx>();
             // Both a parsed manifest and a missing file are cached, so later ManifestPath changes
             // are ignored; duplicate ids throw.
             return effects = File.Exists(path)
                 ? GuardianFx.Parse(File.ReadAllText(path)).ToDictionary(e => e.Id)
                 : new Dictionary<string, GuardianFx>();
         }
     }
     public static GuardianFx? Find(string id) => Effects.GetValueOrDefault(id);
     public static string JewelEffect(PackMove move) => move.Folder + "_" + move.Move;
 }
