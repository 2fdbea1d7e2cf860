/*
 * Plain enumerations shared across the dock: character and dock kinds, click regions, reminder
 * repeats, shortcut and file-drop choices, layers and team styles. Only MovementMode carries its
 * own serialization behavior.
 */
using System.Text.Json.Serialization;

namespace CompanionDock;

public enum AccentShape { Text, Ring, Wave, Pill, Clock }

public enum CastArtMode { Bolt, Pulse, Rain, Impact, Cat, Vortex, Still }

public enum CastAt { Caster, Target, Allies, Enemies }

public enum CatalogProblem { Version, Invalid, Conflict, Unavailable }

public enum CharacterKind { Robot, Guardian, Jewel, Toybox, Ghost, Anime, Candy, Haunted, Dinosaur, Culinary, Sea, Knight, Archer, Winged, Catgirl, Robed, Fox, Pixel, Phantom, Cloud, Mushroom, Plush }

public enum DockKind { Personal, Arcade, Battle, Solo }

/// <summary>
/// TuckArrows.StripClick returns Mailbox or Clipboard from this set.
/// </summary>
public enum DockRegion { Bag, Boombox, ArcadeLeft, ArcadeRight, Reminder, Clipboard, Menu, Platform, Mailbox, Voice, Puck }

public enum Layer { Front, Desktop }

/// <summary>
/// System.Text.Json reads and writes MovementMode through MovementModeConverter rather than its
/// default enum handling.
/// </summary>
[JsonConverter(typeof(MovementModeConverter))]
public enum MovementMode
{
	// Stays where the user dropped it. Resting poses still show.
	Stationary,
	// Between the dock's edges and the ends of the monitor.
	BesideDock,
	// The whole span of the bottom of the screen, over the dock.
	EntireBottom
}

public enum ReminderRepeat { Once, Daily, Weekly }

public enum ShortcutKind { Web, Application, Folder }

public enum TeamStyle { Utility, Cloud, Mushroom, Scenic, Starter }
