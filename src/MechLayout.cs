using Box = System.Windows.Rect;

namespace CompanionDock;

/// <summary>
/// A dock's geometry: its keyed plate, music and theme, the movable pieces of
/// each dock kind, the hinge curve, the display's socket and the card bounds.
/// </summary>
public sealed record MechLayout(
    string Key, string Plate, string Music, string Theme,
    MechPiece Flag,     // mailbox
    MechPiece Receiver, // voice
    MechPiece Target,   // bag
    MechPiece Lid,      // clipboard
    MechPiece Joystick, // arcade
    IReadOnlyList<MechPiece> Bells,   // reminder
    IReadOnlyList<MechPiece> Buttons, // arcade
    IReadOnlyList<(double X, double Y)> Hinge,  // the hinge curve
    IReadOnlyList<(double X, double Y)> Screen, // the display's socket
    IReadOnlyList<Box> Discs)                   // card bounds
{
    /// <summary>The pieces the pointer can reach, by dock kind.</summary>
    public IReadOnlyList<MechPiece> Parts(DockRegion kind) => kind switch
    {
        DockRegion.Mailbox   => [Flag],
        DockRegion.Voice     => [Receiver],
        DockRegion.Reminder  => Bells,
        DockRegion.Bag       => [Target],
        DockRegion.Clipboard => [Lid],
        DockRegion.ArcadeLeft => [Joystick, .. Buttons],
        _ => Array.Empty<MechPiece>(),
    };

    /// <summary>True when there are at least two bells and all of them share
    /// the first bell's pivot.</summary>
    public bool Hands => Bells.Count >= 2 && Bells.Skip(1)
        .All(b => b.Pivot == Bells[0].Pivot);
}
