/*
 * Describes one animated effect sprite from a JSON manifest: where it attaches, its normalized
 * anchor, its frame file names with per-frame durations in seconds, and its preview canvas size.
 * Parse builds these from the manifest's effects array. FrameAt and Size then turn elapsed time
 * and body size into a frame index and a clamped pixel size.
 */
using System.IO;
using System.Text.Json;

namespace CompanionDock;

public sealed record GuardianFx(string Id, string Attachment,
     (double X, double Y) Anchor, string[] Files, double[] Seconds,
     double CanvasPx)
 {
     public double Duration => Seconds.Sum();
     public bool AtFeet => Attachment == "target_feet";

     /// <summary>
     /// Walks the running total of durations and returns the first frame that ends after elapsed.
     /// With Seconds [0.1, 0.2, 0.1], an elapsed of 0.25 gives 1. At or past the total the last
     /// frame stays, and no frames gives 0.
     /// </summary>
     public int FrameAt(double elapsed)
     {
         double at = 0;
         for (int index = 0; index < Seconds.Length; index++)
         {
             at += Seconds[index];
             if (elapsed < at)
             {
                 return index;
             }
         }

         return Math.Max(0, Seconds.Length - 1);
     }
     /**
         The sprite scales with the body at canvas/145, kept between 80 and 240.
     */
     public double Size(double body) =>
         Math.Max(80, Math.Min(240, body * CanvasPx / 145));
     public static List<GuardianFx> Parse(string json)
     {
         using var document = JsonDocument.Parse(json);
         var list = new List<GuardianFx>();
         foreach (var element in document.RootElement.GetProperty("effects").EnumerateArray())
         {
             var anchor = element.GetProperty("anchor_normalized").EnumerateArray()
                 .Select(x => x.GetDouble()).ToArray();
             var frames = element.GetProperty("frames").EnumerateArray().ToList();
             list.Add(new(
                 element.GetProperty("id").GetString()!,
                 element.GetProperty("attachment").GetString()!,
                 (anchor[0], anchor[1]),
                 frames.Select(f => Path.GetFileName(f.GetProperty("path").GetString()!))
                     .ToArray(),
                 frames.Select(f => f.GetProperty("duration_ms").GetDouble() / 1000).ToArray(),
                 element.GetProperty("preview").GetProperty("canvas_display_px").GetDouble()));
         }

         return list;
     }
 }
