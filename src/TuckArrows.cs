/*
 * Lays out the controls of a dock pushed against a screen edge, as boxes in screen units. Place
 * and PlaceResize put the arrows and the resize handle around the dock art and keep them inside a
 * reach box. Handle gives the band that stays visible once the dock is tucked, and Slide and
 * AdjustBottom move that band under a drag. StripButton and StripClick place buttons on a bottom
 * strip and read clicks from it, while the string methods name each edge and button.
 */
using System;
using System.Linq;

namespace CompanionDock;

// The screen edge a dock tucks against.
public enum TuckSide { Left, Right, Bottom, Top }

public static class TuckArrows {
   public const double Long = 44;
   public const double Short = 16;
   public const double Gap = 3;
   public const double PairGap = 4;    // between a pair's two arrows
   public const double ResizeWidth = 26;
   public const double HandleMinHeight = 220;    // a side dock's handle never shrinks below this
   public const double SideHeight = 0.6;   // where a side arrow centers, as a fraction of the art's height from its top
   /// <summary>
   /// That is 2×44 + 2×4 + 26 = 122 units.
   /// </summary>
   const double Row = 2 * Long + 2 * PairGap + ResizeWidth;   // the bottom row: both arrows and the resize handle
   public const double SideLip = 24;   // how far a side handle peeks in while docked
   public const double WideSideLip = 36;
   public const double TopLip = 24;
   public const double MinExposure = 36;       // the slimmest the strip rests — the collapsed grip
   public const double CollapsedAt = MinExposure + 0.5;       // below this the strip reads as collapsed
   public const double StripButtonGap = 2;   // between the two strip buttons

   // Where a side's arrow goes: beside the art at SideHeight for Left and Right, below the
   // art side by side for Top and Bottom, kept inside reach.
   public static Box Place(TuckSide side, Box art, Box reach) {
      // Left and Right arrows center on this line, 60% of the way down the art.
      double mid = art.Y + art.H * SideHeight;
      double bottom = art.MaxY + Gap;
      // Top and Bottom share the row: Top takes the first 44-unit slot and Bottom the second,
      // after a 4-unit gap. With art.MidX at 500, the row starts at 439, Bottom starts at 487 and
      // the resize handle at 535, ending at 561.
      double rowLeft = art.MidX - Row / 2;   // start of the bottom row
      var (x, y, w, h) = side switch {
         TuckSide.Left => (art.X - Gap - Short, mid - Long / 2, Short, Long),
         TuckSide.Right => (art.MaxX + Gap, mid - Long / 2, Short, Long),
         TuckSide.Top => (rowLeft, bottom, Long, Short),
         _ => (rowLeft + Long + PairGap, bottom, Long, Short),
      };
      // Fit pins a box larger than reach to reach's top-left corner. The Math.Max upper bounds
      // keep Math.Clamp from throwing when its minimum would exceed its maximum.
      return Fit(x, y, w, h, reach);
   }

   // The resize handle closes the bottom row, after the two arrows.
   public static Box PlaceResize(Box art, Box reach) =>
      Fit(art.MidX - Row / 2 + 2 * Long + 2 * PairGap, art.MaxY + Gap, ResizeWidth, Short, reach);

   // Keeps a box inside reach.
   static Box Fit(double x, double y, double w, double h, Box reach) => new(
      Math.Clamp(x, reach.X, Math.Max(reach.X, reach.MaxX - w)),
      Math.Clamp(y, reach.Y, Math.Max(reach.Y, reach.MaxY - h)), w, h);

   // A drag's resize amount: the sum of both axes.
   public static double ResizeDelta(double dx, double dy) => dx + dy;

   // The handle of a docked dock. Top: a TopLip-high band at the top of reach. Bottom: a
   // strip along the bottom of reach, exposure high, clamped between MinExposure and
   // MaxExposure. Left and Right: a lip-wide band at the screen edge, at least
   // HandleMinHeight tall, aligned to the dock's bottom and kept inside reach.
   public static Box Handle(TuckSide side, Box dock, Box screen, Box reach, double lip = SideLip,
                            double? exposure = null) {
      if (side is TuckSide.Top or TuckSide.Bottom) {
         double width = Math.Min(dock.W, screen.W);
         // Width never exceeds the screen's width, so the clamp's upper bound stays at or above
         // screen.X.
         double x = Math.Clamp(dock.X, screen.X, screen.MaxX - width);
         if (side == TuckSide.Top) {
            return new(x, reach.Y, width, TopLip);
         }

         // With no exposure given, the strip opens fully. MaxExposure never falls below
         // MinExposure, so the clamp range is valid. For example, a dock 300 high in a reach 800
         // high gives 138, and a dock 150 high gives 100.
         double exposed = Math.Clamp(exposure ?? MaxExposure(dock.H, reach), MinExposure, MaxExposure(dock.H, reach));
         return new(x, reach.MaxY - exposed, width, exposed);
      }

      // The band grows upward from the dock's bottom edge, and a band taller than reach is pinned
      // to reach's top.
      double height = Math.Max(HandleMinHeight, dock.H);
      double y = Math.Clamp(dock.MaxY - height, reach.Y, Math.Max(reach.Y, reach.MaxY - height));
      // X comes from the screen, not from reach, so the band sits flush with the screen edge.
      return new(side == TuckSide.Left ? screen.X : screen.MaxX - lip, y, lip, height);
   }

   // A dock that is already tucked only slides along its own edge: a side handle
   // vertically within reach, a top or bottom strip horizontally within the screen.
   public static Box Slide(TuckSide side, Box handle, double dx, double dy, Box screen, Box reach) {
      if (side is TuckSide.Top or TuckSide.Bottom) {
         // Top and bottom strips ignore dy, and side handles, handled below, ignore dx.
         return handle with { X = Math.Clamp(handle.X + dx, screen.X, Math.Max(screen.X, screen.MaxX - handle.W)) };
      }

      return handle with { Y = Math.Clamp(handle.Y + dy, reach.Y, Math.Max(reach.Y, reach.MaxY - handle.H)) };
   }

   // How far a docked dock's bottom strip may open: 46% of the dock's height, at least
   // 100, at most 90% of reach, and never below MinExposure.
   public static double MaxExposure(double dockHeight, Box reach) => Math.Max(MinExposure,
      Math.Min(reach.H * 0.9, Math.Max(100, dockHeight * 0.46)));

   // A bottom strip's drag: dragging down shrinks it, up grows it, between MinExposure and
   // max, while it also slides horizontally within the screen. It collapses when it
   // reaches CollapsedAt, and a collapsed strip stays collapsed unless dragged up by more
   // than half a unit.
   public static (Box Band, bool Collapsed) AdjustBottom(
      Box strip, bool collapsed, double dx, double dy, double max, Box screen, Box reach) {
      // dy is positive downward, so it is negated to grow the strip. For example, a 100-high strip
      // dragged down 70 clamps to 36, which is at or below CollapsedAt, so it collapses.
      double target = Math.Clamp(strip.H + -dy, MinExposure, Math.Max(MinExposure, max));
      // The half-unit allowance stops tiny upward movements from reopening a collapsed strip;
      // dragged up 10 from 36, it reopens at 46.
      bool collapsedNow = target <= CollapsedAt || (collapsed && -dy <= 0.5);
      if (collapsedNow) {
         // Collapsing snaps the height to MinExposure, and the box below keeps the strip anchored
         // to reach's bottom.
         target = MinExposure;
      }

      return (new Box(Math.Clamp(strip.X + dx, screen.X, Math.Max(screen.X, screen.MaxX - strip.W)),
          reach.MaxY - target, strip.W, target), collapsedNow);
   }

   // A strip button at the strip's foot: centered when collapsed, else the reveal button
   // left of the middle and the tuck button right of it.
   public static Box StripButton(bool reveal, Box strip, bool collapsed) {
      // Buttons sit 2 units above the strip's bottom edge.
      double y = strip.MaxY - StripButtonGap - Short;
      if (collapsed) {
         return new Box(strip.MidX - Long / 2, y, Long, Short);
      }

      // With strip.MidX at 500, the reveal button spans 454–498 and the tuck button spans 502–546,
      // leaving 4 units between them.
      return reveal ? new Box(strip.MidX - StripButtonGap - Long, y, Long, Short)
         : new Box(strip.MidX + StripButtonGap, y, Long, Short);
   }

   public static string StripButtonName(bool reveal) => reveal ? "Show Companion Dock" : "Tuck dock completely";

   // A click at `fraction` of the docked strip's width: the left part opens the mailbox
   // when there is one, the right part the clipboard; the middle gives null.
   public static DockRegion? StripClick(double fraction, bool mailbox) {
      // Below 0.43 counts as the left part and above 0.6 (SideHeight) as the right part; for
      // example, a click at 0.5 falls in the middle and gives null.
      if (fraction < 0.43) {
         return mailbox ? DockRegion.Mailbox : null;
      }

      return fraction > SideHeight ? DockRegion.Clipboard : null;
   }

   // A side arrow's head line: the mean of the toys' tops, or 12% of the dock's height
   // when there are no toys, relative to the art's top.
   public static double HeadLine(System.Collections.Generic.IReadOnlyList<double> toyTops, double dockHeight,
                                 double artTop) => (toyTops.Count > 0 ? toyTops.Average() : dockHeight * 0.12) - artTop;

   /// <summary>
   /// The default arm covers Bottom and any value outside the four named sides, and MenuTitle
   /// follows the same pattern.
   /// </summary>
   public static string Name(TuckSide side) => side switch {
      TuckSide.Left => "Hide the dock at the left edge",
      TuckSide.Right => "Hide the dock at the right edge",
      TuckSide.Top => "Hide the dock at the top edge",
      _ => "Hide the dock at the bottom edge",
   };

   public static string MenuTitle(TuckSide side) => side switch {
      TuckSide.Left => "At Left Edge",
      TuckSide.Right => "At Right Edge",
      TuckSide.Top => "At Top Edge",
      _ => "At Bottom Edge",
   };

   // The placement menu's edge order.
   public static readonly TuckSide[] Sides = [TuckSide.Left, TuckSide.Right, TuckSide.Top, TuckSide.Bottom];
}
