/*
 * Decides the size a window opens at and filters stored sizes. Read turns stored numbers into a
 * width–height pair or null, and Normalize keeps only entries whose key is in Keys and whose value
 * Read accepts. Fit and Launcher then choose among the window's own, shared, remembered and
 * standard sizes, and Fit caps the result to the usable area.
 */
using System;
using System.Linq;

namespace CompanionDock;

// Rules for windows that remember their size.
public static class WindowSizing {
   // The size a window opens at: remembered, else standard, capped to the usable area less
   // a 16-unit margin and never below the minimum.
   public static (double, double) Fit((double, double)? remembered, (double, double) standard,
                                      (double, double) minimum, (double, double) usable) {
      var size = remembered ?? standard;
      // The minimum wins over the usable area. With standard 800×600 and minimum 400×300, a
      // 1024×500 area opens at 800×484, but a 300×200 area opens at 400×300.
      double width = Math.Min(size.Item1, Math.Max(minimum.Item1, usable.Item1 - 16));
      double height = Math.Min(size.Item2, Math.Max(minimum.Item2, usable.Item2 - 16));
      // This raises a remembered size that is smaller than the minimum; for example, 200×100
      // becomes 400×300.
      return (Math.Max(minimum.Item1, width), Math.Max(minimum.Item2, height));
   }

   // An entry is exactly [width, height], each finite, positive and at most 10000.
   public static (double, double)? Read(double[] saved) {
      if (saved is not null && saved.Length == 2 && Valid(saved[0]) && Valid(saved[1])) {
         return (saved[0], saved[1]);
      }

      return null;
   }

   // A [width, height] pair from two numbers. Both must be present and Valid, or there is
   // no pair.
   public static (double, double)? Read(double? width, double? height) {
      if (width.HasValue && height.HasValue && Valid(width.Value) && Valid(height.Value)) {
         return (width.Value, height.Value);
      }

      return null;
   }

   /// <summary>
   /// NaN and infinities fail IsFinite, so corrupt stored values are rejected.
   /// </summary>
   static bool Valid(double v) => double.IsFinite(v) && v > 0 && v <= 10000;

   // Only recognized windows with a valid pair; anything else is dropped.
   public static System.Collections.Generic.Dictionary<string, double[]> Normalize(
      System.Collections.Generic.Dictionary<string, double[]> sizes) =>
      (sizes ?? [])
         .Where(s => s.Key is not null && System.Array.Exists(Keys, k => k == s.Key) && Read(s.Value) is not null)
         .ToDictionary(s => s.Key, s => s.Value);

   // The window's own size, else the shared size, else the standard.
   public static (double, double) Launcher((double, double)? own, (double, double)? shared,
                                           (double, double) standard) =>
      own ?? shared ?? standard;

   /// <summary>
   /// Normalize compares these with ==, which is ordinal and case-sensitive.
   /// </summary>
   public static readonly string[] Keys = ["favorites", "favoriteEditor", "reminders", "reminderEditor", "reminderBubble", "fileDrop"];
}
