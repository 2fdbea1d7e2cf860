/*
 * Reads a JSON array of character objects and answers lookups by a character's exact "name"
 * string, each lookup scanning the list in order. Parse throws InvalidDataException unless the
 * root is an array and every entry is an object. Shared reads and parses the bundled characters
 * file on first access and keeps that instance in a static field for later calls. Each character
 * holds "basic", "power" and "special" entries whose own "name" fields are the abilities looked up
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CompanionDock;

public sealed class ThreeActionCatalog
{
    private readonly List<JsonObject> characters;
    private static ThreeActionCatalog? shared;
    public IReadOnlyList<JsonObject> Characters => characters;
    private ThreeActionCatalog(List<JsonObject> characters) => this.characters = characters;

    public static ThreeActionCatalog Parse(string json)
    {
        var array = JsonNode.Parse(json) as JsonArray ?? throw new InvalidDataException("The battle catalog is not a list.");
        return new ThreeActionCatalog(array.Select(node => node as JsonObject ?? throw new InvalidDataException("A battle catalog entry is not an object.")).ToList());
    }
    public static ThreeActionCatalog Load(string path) => Parse(File.ReadAllText(path));
    public static ThreeActionCatalog Shared => shared ?? (shared = Load(PackAssets.Resolve("Battle/characters.json")));

    public bool Contains(string name) => characters.Any(c => (string?)c["name"] == name);
    public JsonObject Definition(string name) => characters.FirstOrDefault(c => (string?)c["name"] == name)
        ?? throw new KeyNotFoundException($"No battle definition for {name}");
    public int Order(string name)
    {
        int index = characters.FindIndex(c => (string?)c["name"] == name);
        // An unknown name orders as 0, the same position as the first character.
        return index >= 0 ? index : 0;
    }
    public int SlotOf(string name, string ability)
    {
        if (!Contains(name)) return -1;
        var definition = Definition(name);
        string[] keys = ["basic", "power", "special"];
        // Gives 0, 1 or 2 for the basic, power or special entry whose name equals the ability, or
        // -1 when none matches or the character is unknown.
        return Array.FindIndex(keys, key => (string?)definition[key]?["name"] == ability);
    }
    /// <summary>
    /// Slot follows the same basic, power, special order as SlotOf; a slot outside 0 to 2, an
    /// unknown name or a missing entry yields null.
    /// </summary>
    public string? AbilityName(string name, int slot)
        => !Contains(name) || slot < 0 || slot > 2 ? null : (string?)Definition(name)[new[] { "basic", "power", "special" }[slot]]?["name"];
}
