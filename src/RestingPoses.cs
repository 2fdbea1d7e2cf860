/*
 * Chooses the pose and frame names a pet cycles through. For picks resting poses, first by whether
 * the pet is a robot and then by its name. WalkFrames picks frames by its kind: either six
 * numbered frames or the six-step gait built by Walk. Kinds not listed get an empty array.
 */
namespace CompanionDock;

// Resting poses and walk-cycle frames for each roster pet.
public static class RestingPoses
{
    public static string[] For(CharacterInfo c)
    {
        // Every non-robot gets these same six poses whatever its name; only robots are told apart
        // by name.
        if (!c.Robot) return ["neutral", "happy", "curious", "thinking", "relaxed", "peace"];
        return c.Name switch
        {
            "Torq" => Enumerable.Range(1, 3).Select(i => $"shield-idle-{i}").ToArray(),
            "Nova" => ["neutral", "happy", "thinking", "casting"],
            "Halo" => Enumerable.Range(1, 6).Select(i => $"pose-{i}").ToArray(),
            _ => Enumerable.Range(1, 19).Select(i => $"general-{i}").ToArray(),
        };
    }

    // Walk frames per pet kind; a few pets only have a single "walking" frame.
    public static string[] WalkFrames(CharacterInfo c) => c.Kind switch
    {
        CharacterKind.Guardian => Walk(c.Name),
        CharacterKind.Ghost => c.Name == "Phantom Duelist" ? ["walking"] : Numbered(),
        CharacterKind.Haunted => c.Name == "Lantern Ghost" ? ["walking"] : Numbered(),
        CharacterKind.Jewel => c.Name == "Jewel Serpent" ? ["walking"] : Numbered(),
        CharacterKind.Toybox or CharacterKind.Anime or CharacterKind.Candy
            or CharacterKind.Dinosaur or CharacterKind.Culinary or CharacterKind.Sea
            => Numbered(),
        _ => [],
    };

    /// <summary>
    /// The format pads the index to two digits, giving "walking-01" through "walking-06".
    /// </summary>
    static string[] Numbered()
        => Enumerable.Range(1, 6).Select(i => $"walking-{i:00}").ToArray();

    static string[] Walk(string name)
    {
        string[] steps = ["left-contact", "left-passing", "left-push-off",
                          "right-contact", "right-passing", "right-push-off"];
        // Fen's frames carry no number, for example "walking-right-left-contact".
        if (name == "Fen") return steps.Select(p => "walking-right-" + p).ToArray();
        string prefix = name == "Kairo" ? "walking-right-" : "walk-right-";
        // The index is shifted to start at one and padded, so step 0 gives
        // "walk-right-01-left-contact", or "walking-right-01-left-contact" for Kairo.
        return steps.Select((p, i) => $"{prefix}{i + 1:00}-{p}").ToArray();
    }
}
