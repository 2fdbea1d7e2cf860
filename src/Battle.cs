/*
 * Renders particles as WPF drawings. Draw walks the particles, maps each one from particle space
 * onto the screen around an anchor, and switches on its shape to emit ellipses, lines, geometries
 * and rectangles. Every brush, pen and glyph geometry it uses is built once, frozen and kept in a
 * static cache keyed by palette index and quantized opacity (pens also by width). Repeated frames
 * therefore reuse the same objects. Colors come from ToyEffects.Palette by index, and glyph text
 * comes from ToyEffects.Scores and ToyEffects.Notes.
 */
using System;
using System.Collections.Generic;

namespace CompanionDock;

public enum MoveArt { Guardian, Jewel, Toybox, Sided, Numbered }

/// <summary>
/// The static caches here are plain dictionaries filled lazily from Draw, and no shown code removes
/// entries. Their size is bounded by the palette indices, the 25 opacity steps, and the distinct
/// widths and glyph texts that reach them.
/// </summary>
internal static class ToyPaint {
   // A palette color by index, fully opaque.
   public static System.Windows.Media.Color ColorOf(int index) {
      // Only the low 24 bits are read: red from bits 16–23, green from 8–15 and blue from 0–7. Any
      // alpha byte in the palette entry is ignored, because opacity comes from the brush instead.
      uint argb = ToyEffects.Palette[index];
      return System.Windows.Media.Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
   }

   // ---- brushes -------------------------------------------------------------------
   // Frozen and cached per (color, opacity step); alpha quantizes to 1/24.
   const int Steps = 24;
   /// <summary>
   /// For example, alpha 0.5 gives step 12 and alpha 1.3 clamps to step 24, so at most 25 distinct
   /// opacities per color are ever cached.
   /// </summary>
   static int Step(double alpha) => (int)Math.Round(Math.Clamp(alpha, 0, 1) * Steps);

   // Flat particle SolidColorBrush, frozen on first use.
   static readonly Dictionary<(int, int), System.Windows.Media.Brush> fills = [];
   static System.Windows.Media.Brush Fill(int color, double alpha) {
      var key = (color, Step(alpha));
      if (!fills.TryGetValue(key, out var brush)) {
         // Opacity comes from the quantized step, not the raw alpha, so 0.51 and 0.5 share one
         // brush at opacity 0.5.
         brush = new System.Windows.Media.SolidColorBrush(ColorOf(color)) { Opacity = key.Item2 / (double)Steps };
         // Freezing lets one cached brush be reused in every frame, and by every pen built on it,
         // without change tracking.
         brush.Freeze();
         fills[key] = brush;
      }
      return brush;
   }

   // A radial glow brush: the color at full strength in the center, fading to transparent.
   static readonly Dictionary<(int, int), System.Windows.Media.Brush> glows = [];
   static System.Windows.Media.Brush Glow(int color, double alpha) {
      var key = (color, Step(alpha));
      if (!glows.TryGetValue(key, out var brush)) {
         // Opacity lives in the stop alphas, not in the brush opacity. At full strength the stops
         // run 255, 140, 46 and 0 at offsets 0, 0.35, 0.7 and 1.
         var core = ColorOf(color); double strength = key.Item2 / (double)Steps;
         // Several stops so the falloff carries no visible edge.
         System.Windows.Media.Color At(double f) { var c = core; c.A = (byte)Math.Round(255 * strength * f); return c; }
         var stops = new System.Windows.Media.GradientStopCollection {
            new(At(1), 0), new(At(0.55), 0.35), new(At(0.18), 0.7), new(At(0), 1) };
         brush = new System.Windows.Media.RadialGradientBrush(stops);
         brush.Freeze();
         glows[key] = brush;
      }
      return brush;
   }

   // ---- pens ----------------------------------------------------------------------
   // Keyed per (color, opacity-step, width-step); frozen on first use like the fills.
   static readonly Dictionary<(int, int, int), System.Windows.Media.Pen> pens = [];
   static System.Windows.Media.Pen Stroke(int color, double alpha, double width) {
      // Width is rounded to quarter units, with at least one quarter. For example, 2.4 becomes 10
      // quarters and is drawn 2.5 wide, while 0.1 becomes 0.25.
      var key = (color, Step(alpha), (int)Math.Max(1, Math.Round(width * 4)));
      if (!pens.TryGetValue(key, out var pen)) {
         // The pen's brush comes from the Fill cache, so pens of the same color and step share one
         // brush.
         pen = new System.Windows.Media.Pen(Fill(color, alpha), key.Item3 / 4.0) {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
         };
         pen.Freeze();
         pens[key] = pen;
      }
      return pen;
   }

   // The dark outline pen for glyph faces, one per opacity step (25 in all). Frozen and
   // shared.
   static readonly System.Windows.Media.Pen[] Outlines = MakeOutlines();
   static System.Windows.Media.Pen[] MakeOutlines() {
      var outlines = new System.Windows.Media.Pen[Steps + 1];
      for (int i = 0; i <= Steps; i++) {
         var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb((byte)(i * 150 / Steps), 0x14, 0x0E, 0x28));
         brush.Freeze();
         // The width of 9 is in the 100-unit glyph space, and Draw scales it along with the glyph.
         // Half the stroke lies inside the ink, and the fill drawn afterwards covers that half.
         outlines[i] = new System.Windows.Media.Pen(brush, 9) { LineJoin = System.Windows.Media.PenLineJoin.Round };
         outlines[i].Freeze();
      }
      return outlines;
   }

   // ---- particle glyphs -------------------------------------------------------------
   // Note and score faces are font glyphs turned into geometry once: scores in Segoe UI
   // Black, notes in bold Segoe UI Symbol. Each is centered on its ink bounds by a
   // transform, since the geometry origin is the em-square origin. Frozen.
   // Geometry by (text, score) → (geometry, ink height).
   static readonly Dictionary<(string, bool), (System.Windows.Media.Geometry, double)> glyphs = [];
   static (System.Windows.Media.Geometry, double) Glyph(string text, bool score) {
      // The key includes the font choice because the same text may be drawn both as a note and as
      // a score.
      if (glyphs.TryGetValue((text, score), out var located)) { return located; }
      var typeface = score
         ? new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI Black, Segoe UI"),
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.Black, System.Windows.FontStretches.Normal)
         : new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI Symbol"),
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
      var formatted = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
         System.Windows.FlowDirection.LeftToRight, typeface, 100, System.Windows.Media.Brushes.Black, 1.0);
      // Em size 100 sets the scale of the stored ink height, which Draw divides by to reach the
      // particle's size.
      var shaped = formatted.BuildGeometry(new System.Windows.Point(0, 0));
      var ink = shaped.Bounds;
      var centered = shaped.Clone();
      centered.Transform = new System.Windows.Media.TranslateTransform(-(ink.X + ink.Width / 2), -(ink.Y + ink.Height / 2));
      centered.Freeze();
      // Ink height is floored at 1 so that Draw never divides by zero.
      var result = (centered, Math.Max(1, ink.Height));
      glyphs[(text, score)] = result;
      return result;
   }

   // The four-point star in unit coordinates about its center, frozen once.
   static readonly System.Windows.Media.Geometry Star = MakeStar();
   // The cross: five unit squares, a hub and four arms.
   static readonly System.Windows.Media.Geometry Plus = MakePlus();
   static System.Windows.Media.Geometry MakePlus() {
      var group = new System.Windows.Media.GeometryGroup();
      foreach (var (x, y) in new (double, double)[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) }) {
         // Each square is 0.6 wide and placed 0.6 from the hub, so the arms touch the hub and the
         // cross spans -0.9 to 0.9.
         group.Children.Add(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(x * 0.6 - 0.3, y * 0.6 - 0.3, 0.6, 0.6)));
      }

      group.Freeze();
      return group;
   }

   static System.Windows.Media.Geometry MakeStar() {
      var builder = new System.Windows.Media.StreamGeometry();
      using (var context = builder.Open()) {
         // The tips lie one unit out on each axis and the inner corners sit at 0.2 on both axes,
         // giving a thin four-point star spanning -1 to 1 that Rotate scales by extent.
         context.BeginFigure(new System.Windows.Point(0, -1), true, true);
         foreach (var (x, y) in new (double, double)[] {
            (0.2, -0.2), (1, 0), (0.2, 0.2), (0, 1), (-0.2, 0.2), (-1, 0), (-0.2, -0.2) }) {
            context.LineTo(new System.Windows.Point(x, y), true, true);
         }
      }

      builder.Freeze();
      return builder;
   }

   // Draws the particles around the anchor and returns how many were visible. Particle
   // positions are scaled by scale; sizes by scale floored at minimum (0 draws at scale
   // alone). Y grows upward in particle space. White particles are drawn at most at whiteLimit.
   public static int Draw(System.Windows.Media.DrawingContext dc, IEnumerable<ToyParticle> particles,
                          System.Windows.Point anchor, double scale, double minimum = 0, double whiteLimit = 1) {
      int visible = 0;
      // Positions and sizes scale separately: with scale 0.5 and minimum 1, a particle moves at
      // half scale but keeps its full size.
      double splat = Math.Max(scale, minimum);
      foreach (var particle in particles) {
         var p = particle.Color == ToyEffects.White && particle.Alpha > whiteLimit ? particle with { Alpha = whiteLimit } : particle;
         // Nearly invisible particles are skipped and left out of the returned count.
         if (p.Alpha <= 0.01) { continue; }
         visible++;
         // Subtracting Y flips particle space, where Y grows upward, onto screen space, where Y
         // grows downward.
         var c = new System.Windows.Point(anchor.X + p.X * scale, anchor.Y - p.Y * scale);
         double extent = p.Size * splat;
         switch (p.Shape) {
            case ToyShape.Glow:
               // Squash flattens the glow vertically; a Squash of 1 gives a circle.
               dc.DrawEllipse(Glow(p.Color, p.Alpha), null, c, extent, extent * p.Squash);
               break;
            case ToyShape.Ring:
               // For a ring, Length sets the stroke width rather than a size.
               dc.DrawEllipse(null, Stroke(p.Color, p.Alpha, p.Length * splat), c,
                  extent, extent * p.Squash);
               break;
            case ToyShape.Arc: {
               // An arc of p.Length degrees centered on p.Angle.
               double start = (p.Angle - p.Length / 2) * Math.PI / 180;
               double finish = (p.Angle + p.Length / 2) * Math.PI / 180;
               var arc = new System.Windows.Media.StreamGeometry();
               using (var sc = arc.Open()) {
                  // Points use cos for X and minus sin for Y, so angles grow counterclockwise on
                  // screen, matching the Counterclockwise sweep from start to finish. This
                  // geometry is built anew for every arc particle on every draw.
                  sc.BeginFigure(new System.Windows.Point(c.X + Math.Cos(start) * extent, c.Y - Math.Sin(start) * extent), false, false);
                  sc.ArcTo(new System.Windows.Point(c.X + Math.Cos(finish) * extent, c.Y - Math.Sin(finish) * extent),
                     new System.Windows.Size(extent, extent), 0, p.Length > 180, System.Windows.Media.SweepDirection.Counterclockwise, true, false);
               }

               arc.Freeze();
               // The arc's stroke width is fixed at 2.4 scaled units, because Length is used here
               // as the sweep in degrees.
               dc.DrawGeometry(null, Stroke(p.Color, p.Alpha, 2.4 * splat), arc);
               break;
            }
            case ToyShape.Spark: {
               double angle = p.Angle * Math.PI / 180;
               // The tail lies Length scaled units behind the head, opposite the direction Angle
               // points.
               var tail = new System.Windows.Point(
                  c.X - Math.Cos(angle) * p.Length * splat, c.Y + Math.Sin(angle) * p.Length * splat);
               // A wide translucent stroke in the particle's color goes down first, and a narrower
               // white stroke is drawn over it, giving a core inside a halo.
               dc.DrawLine(Stroke(p.Color, p.Alpha * 0.55, extent * 2.2), c, tail);
               dc.DrawLine(Stroke(ToyEffects.White, p.Alpha, extent), c, tail);
               break;
            }
            case ToyShape.Star:
               // A star with a glow behind it; variant 1 draws the cross instead.
               dc.DrawEllipse(Glow(p.Color, p.Alpha * 0.55), null, c, extent * 2.4, extent * 2.4);
               dc.PushTransform(new System.Windows.Media.MatrixTransform(Rotate(p.Angle, extent, c)));
               // Scaling the unit geometry by extent puts the star's tips extent from the center,
               // and the cross's ends at 0.9 of extent.
               dc.DrawGeometry(Fill(p.Color, p.Alpha), null, p.Variant == 1 ? Plus : Star);
               dc.Pop();
               break;
            case ToyShape.Note:
            case ToyShape.Score: {
               // The glyph is scaled so its ink height matches the particle's size, then
               // outlined and filled.
               bool score = p.Shape == ToyShape.Score;
               // Variant is taken modulo the table length, so any non-negative variant picks a
               // glyph.
               var (face, height) = Glyph(score ? ToyEffects.Scores[p.Variant % ToyEffects.Scores.Length]
                  : ToyEffects.Notes[p.Variant % ToyEffects.Notes.Length], score);
               // Scaling by extent/height makes the glyph's ink height equal extent. For example,
               // extent 20 over ink height 70 scales by about 0.29, which also thins the outline
               // pen to about 2.6.
               dc.PushTransform(new System.Windows.Media.MatrixTransform(Rotate(p.Angle, extent / height, c)));
               // The outline is drawn first so that the fill drawn next covers its inner half.
               dc.DrawGeometry(null, Outlines[Step(p.Alpha)], face);
               dc.DrawGeometry(Fill(p.Color, p.Alpha), null, face);
               dc.Pop();
               break;
            }
            case ToyShape.Pixel:
               // This is a square of side extent centered on the particle, so here extent is the
               // full side, not a radius.
               dc.DrawRectangle(Fill(p.Color, p.Alpha), null,
                  new System.Windows.Rect(c.X - extent / 2, c.Y - extent / 2, extent, extent));
               break;
            case ToyShape.Coin: {
               // A coin: a rim, a body and a highlight; Squash narrows it as it spins.
               double width = Math.Max(0.6, extent / 2 * p.Squash), height = extent / 2;
               dc.DrawEllipse(Fill(ToyEffects.Orange, p.Alpha), null, c, width + 0.8 * splat, height + 0.8 * splat);
               dc.DrawEllipse(Fill(ToyEffects.Gold, p.Alpha), null, c, width, height);
               // The highlight is left off once the coin turns edge-on past Squash 0.35.
               if (p.Squash > 0.35) {
                  dc.DrawEllipse(Fill(ToyEffects.White, p.Alpha * 0.75), null, new System.Windows.Point(c.X - width * 0.3, c.Y - height * 0.3), width * 0.25, height * 0.25);
               }

               break;
            }
            case ToyShape.Card: {
               // A flipping card — p.Squash the flip, p.Angle the tilt — with a colored
               // header and three text lines.
               double width = extent * 0.75 * Math.Max(0.08, p.Squash), height = extent;
               // Rotating by minus Angle about the center matches the counterclockwise convention
               // used by Rotate.
               dc.PushTransform(new System.Windows.Media.RotateTransform(-p.Angle, c.X, c.Y));
               var body = new System.Windows.Rect(c.X - width / 2, c.Y - height / 2, width, height);
               dc.DrawRoundedRectangle(Fill(ToyEffects.White, p.Alpha * 0.95), Stroke(p.Color, p.Alpha, 1.2 * splat),
                  body, 2 * splat, 2 * splat);
               // The header fills the top fifth of the card, inset 0.6 scaled units from each
               // side.
               dc.DrawRectangle(Fill(p.Color, p.Alpha * 0.9), null, new System.Windows.Rect(
                  body.X + 0.6 * splat, body.Y + 0.6 * splat, Math.Max(0, width - 1.2 * splat), height * 0.2));
               // Text lines are left out while the card is narrow mid-flip. They sit at 42, 59 and
               // 76 percent of the height, and the last one is shorter.
               if (width > 6 * splat) {
                  for (int line = 0; line < 3; line++) {
                     double y = body.Y + height * (0.42 + line * 0.17);
                     dc.DrawLine(Stroke(ToyEffects.Violet, p.Alpha * 0.55, 1.1 * splat),
                        new System.Windows.Point(body.X + width * 0.18, y), new System.Windows.Point(body.Right - width * (line == 2 ? 0.4 : 0.18), y));
                  }
               }

               dc.Pop();
               break;
            }
            case ToyShape.Bar: {
               // A bar of height p.Length, growing upward from the particle's position.
               double height = Math.Max(0.5, p.Length * splat);
               // The bar's bottom edge sits on the particle's position, and its corners round to a
               // third of the smaller side.
               dc.DrawRoundedRectangle(Fill(p.Color, p.Alpha), null, new System.Windows.Rect(
                  c.X - extent / 2, c.Y - height, extent, height), Math.Min(extent, height) / 3, Math.Min(extent, height) / 3);
               break;
            }
         }
      }

      return visible;
   }

   // Scale by k, rotate by the particle's angle, then move to c.
   static System.Windows.Media.Matrix Rotate(double degrees, double k, System.Windows.Point c) {
      // WPF Matrix calls append, so points are scaled first, then rotated, then moved. Rotating by
      // minus degrees makes positive angles turn counterclockwise on screen, consistent with the Y
      // flip in Draw.
      var matrix = new System.Windows.Media.Matrix();
      matrix.Scale(k, k);
      matrix.Rotate(-degrees);
      matrix.Translate(c.X, c.Y);
      return matrix;
   }
}
