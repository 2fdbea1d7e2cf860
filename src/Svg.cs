/*
 * Turns SVG markup into WPF visuals rendered onto a square premultiplied bitmap, or into one
 * unioned outline geometry. Both entry points parse the text with a size-capped XML reader that
 * has no resolver. They then index it into a Doc of element ids and class rules, which the later
 * lookups for classes, url(#id) references, gradients, clips and filters share. Rendering walks
 * the element tree recursively, passing a fixed set of inheritable properties from parent to child
 * and turning each shape into a geometry, a paint and a pen. Path data, transforms and colours
 * have their own small parsers, which are also public.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace CompanionDock;

public static class Svg
{
    /// <summary>
    /// Throws FormatException when the document has no root element; reader failures, including
    /// input over the 2,000,000-character cap, reach callers of Render and Outline as exceptions.
    /// </summary>
    static System.Xml.Linq.XElement Parse(string text)
    {
        // DOCTYPE content is ignored and no resolver is set, so nothing outside the given string
        // is fetched while loading.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 2_000_000 };
        using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(text), settings);
        return System.Xml.Linq.XDocument.Load(reader).Root ?? throw new FormatException("Empty SVG");
    }
    /// <summary>
    /// Builds the lookup tables used by every later reference. Ids are added with TryAdd, so when
    /// two elements share an id the first in document order wins.
    /// </summary>
    static Doc Index(System.Xml.Linq.XElement root)
    {
        var doc = new Doc();
        foreach (var e in root.DescendantsAndSelf())
        {
            var id = (string?)e.Attribute("id");
            if (id != null) doc.Ids.TryAdd(id, e);
        }
        // Class rules come from the text of every style element; the pattern takes one or more
        // comma-separated names after dots and the brace block after them, so .a{fill:red} stores
        // a with fill=red and .a,.b{fill:red} stores both. A later rule
        // for the same class name replaces the earlier dictionary entirely rather than merging
        // into it.
        foreach (var style in root.Descendants().Where(e => e.Name.LocalName == "style"))
            foreach (Match m in Regex.Matches(style.Value, @"(\.[\w-]+(?:\s*,\s*\.[\w-]+)*)\s*\{([^}]*)\}"))
                foreach (Match c in Regex.Matches(m.Groups[1].Value, @"\.([\w-]+)"))
                    doc.Classes[c.Groups[1].Value] = Declarations(m.Groups[2].Value);
        return doc;
    }
    /// <summary>
    /// Splits on ';' and then on the first ':', dropping pieces without a colon. Names and values
    /// are trimmed and a repeated name keeps its last value: "fill:red; fill :blue" gives
    /// fill=blue.
    /// </summary>
    static Dictionary<string, string> Declarations(string text) =>
        text.Split(';').Select(d => d.Split(':', 2)).Where(p => p.Length == 2).GroupBy(p => p[0].Trim())
            .ToDictionary(g => g.Key, g => g.Last()[1].Trim());
    /// <summary>
    /// Collects an element's own properties in rising precedence: plain attributes, then class
    /// rules in the order the class names appear, then the inline style. Attributes in a namespace
    /// are left out.
    /// </summary>
    static Dictionary<string, string> Props(System.Xml.Linq.XElement e, Doc doc)
    {
        var d = e.Attributes().Where(a => a.Name.Namespace == System.Xml.Linq.XNamespace.None)
            .ToDictionary(a => a.Name.LocalName, a => a.Value.Trim());
        foreach (var cls in ((string?)e.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (doc.Classes.TryGetValue(cls, out var rules)) foreach (var (k, v) in rules) d[k] = v;
        if ((string?)e.Attribute("style") is { } style)
            foreach (var (k, v) in Declarations(style)) d[k] = v;
        return d;
    }
    /// <summary>
    /// Only these keys are copied from parent to child by Cascade; anything else, such as opacity,
    /// transform or display, applies to its own element only.
    /// </summary>
    static readonly string[] Inherited = new[] { "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity", "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "clip-rule" };
    /// <summary>
    /// Returns a new dictionary, so the parent's map is never changed. Only keys listed in
    /// Inherited can override, and the value inherit keeps the parent's entry.
    /// </summary>
    static Dictionary<string, string> Cascade(Dictionary<string, string> inherited, Dictionary<string, string> own)
    {
        var r = new Dictionary<string, string>(inherited);
        foreach (var k in Inherited)
            if (own.TryGetValue(k, out var v) && v != "inherit") r[k] = v;
        return r;
    }
    /// <summary>
    /// Lenient length parser: a trailing % turns the value into a fraction ("50%" gives 0.5), every
    /// "px" is removed ("12px" gives 12), and blank or unparsable text yields the fallback. Parsing
    /// is culture-invariant, so a comma decimal separator fails.
    /// </summary>
    static double Number(string? text, double fallback = 0)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        text = text.Trim();
        var percent = text.EndsWith('%');
        if (percent) text = text[..^1];
        text = text.Replace("px", "");
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? percent ? value / 100 : value : fallback;
    }

    /// <summary>
    /// Returns null when the view box has no area; otherwise the drawing is scaled uniformly to fit
    /// the square and then centred on both axes.
    /// </summary>
    public static BitmapSource? Render(string text, int pixels)
    {
        var root = Parse(text);
        var doc = Index(root);
        var view = ViewBox(root);
        if (view.Width <= 0 || view.Height <= 0) return null;
        // Example: viewBox 0 0 24 12 at 48 pixels gives scale min(2, 4) = 2, an x offset of (48 -
        // 48) / 2 = 0 and a y offset of (48 - 24) / 2 = 12.
        var scale = Math.Min(pixels / view.Width, pixels / view.Height);
        var content = new ContainerVisual
        {
            Transform = new MatrixTransform(scale, 0, 0, scale,
                (pixels - view.Width * scale) / 2 - view.X * scale, (pixels - view.Height * scale) / 2 - view.Y * scale)
        };
        // The cascade starts with black fill, so shapes without any fill declaration still paint;
        // stroke has no default, so an outline is drawn only where one is declared.
        var inherited = Cascade(new Dictionary<string, string> { ["fill"] = "#000" }, Props(root, doc));
        foreach (var child in Children(root, doc, inherited)) content.Children.Add(child);
        var visual = new ContainerVisual();
        visual.Children.Add(content);
        // At 96 DPI one device-independent unit is one pixel, so the transform above maps the view
        // box straight onto the pixel grid.
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    // Solid geometry of an SVG's shapes, in its own coordinate space.
    public static Geometry Outline(string text)
    {
        // Every path, rect, circle, ellipse and polygon anywhere in the tree is included, even
        // inside defs or clipPath; lines and polylines are not. Each element's own props are read
        // without cascading, and no transform attribute is applied.
        var root = Parse(text);
        var doc = Index(root);
        Geometry? all = null;
        foreach (var e in root.Descendants().Where(e => e.Name.LocalName is "path" or "rect" or "circle" or "ellipse" or "polygon"))
        {
            var g = Shape(e, Props(e, doc));
            // Shapes are merged by union as they are found and those yielding no geometry are
            // skipped; with none at all the result is Geometry.Empty.
            if (g != null) all = all == null ? g : Geometry.Combine(all, g, GeometryCombineMode.Union, null);
        }
        all ??= Geometry.Empty;
        // Freezing makes the result unmodifiable and usable from other threads.
        all.Freeze();
        return all;
    }

    /// <summary>
    /// Uses viewBox when it holds exactly four numbers separated by spaces or commas; any other
    /// count falls back to a box at the origin sized by width and height, each defaulting to 24.
    /// Because Number strips units, width="48px" reads as 48.
    /// </summary>
    static Rect ViewBox(System.Xml.Linq.XElement root)
    {
        var parts = ((string?)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Number(s)).ToArray();
        return parts.Length == 4 ? new Rect(parts[0], parts[1], parts[2], parts[3])
            : new Rect(0, 0, Number((string?)root.Attribute("width"), 24), Number((string?)root.Attribute("height"), 24));
    }

    /// <summary>
    /// Yields lazily, skipping children that Node turns into nothing.
    /// </summary>
    static IEnumerable<Visual> Children(System.Xml.Linq.XElement parent, Doc doc, Dictionary<string, string> inherited)
    {
        foreach (var e in parent.Elements())
            if (Node(e, doc, inherited) is { } v) yield return v;
    }

    /// <summary>
    /// Turns one element into a visual, or null when it isn't drawn. Containers recurse with the
    /// cascaded properties; everything else goes through Shape and is drawn as one geometry with
    /// fill and stroke. Transform, opacity, clip and blur are then set on the resulting visual.
    /// </summary>
    static Visual? Node(System.Xml.Linq.XElement e, Doc doc, Dictionary<string, string> inherited)
    {
        var name = e.Name.LocalName;
        // These elements hold definitions reached only through ids, so neither they nor their
        // subtrees are drawn directly.
        if (name is "defs" or "desc" or "mask" or "title" or "style" or "metadata" or "clipPath" or "filter" or "symbol" or "linearGradient" or "radialGradient") return null;
        var props = Props(e, doc);
        // display:none hides the element and, because its children are never visited, its whole
        // subtree.
        if (props.TryGetValue("display", out var display) && display == "none") return null;
        var effective = Cascade(inherited, props);
        ContainerVisual visual;
        if (name is "g" or "svg" or "a")
        {
            visual = new ContainerVisual();
            foreach (var child in Children(e, doc, effective)) visual.Children.Add(child);
        }
        else
        {
            var geometry = Shape(e, effective);
            // Elements Shape doesn't know, and shapes with a non-positive size, are dropped.
            if (geometry == null) return null;
            var drawing = new DrawingVisual();
            using (var c = drawing.RenderOpen())
                c.DrawGeometry(
                    Paint(effective.GetValueOrDefault("fill"), Number(effective.GetValueOrDefault("fill-opacity"), 1), doc),
                    Stroke(effective, doc), geometry);
            visual = drawing;
        }
        // The transform is read from props, so a class rule or inline style can also set it.
        if (props.TryGetValue("transform", out var transform)) visual.Transform = new MatrixTransform(ParseTransform(transform));
        // Opacity is clamped to 0..1, and an unparsable value counts as 1.
        if (props.TryGetValue("opacity", out var opacity)) visual.Opacity = Math.Clamp(Number(opacity, 1), 0, 1);
        // Clip paths and masks are both applied as clip geometry; a mask is used only as a clip here.
        Geometry? clip = null;
        // When both clip-path and mask resolve, their geometries are intersected, so only the area
        // inside both stays visible. A reference to an unknown id is ignored.
        foreach (var reference in new[] { "clip-path", "mask" })
            if (Reference(props.GetValueOrDefault(reference)) is { } id && doc.Ids.TryGetValue(id, out var container))
            {
                var geometry = Clip(container, doc);
                clip = clip == null ? geometry : Geometry.Combine(clip, geometry, GeometryCombineMode.Intersect, null);
            }
        if (clip != null) visual.Clip = clip;
        // Only the first Gaussian blur of a referenced filter is applied.
        if (Reference(props.GetValueOrDefault("filter")) is { } filterId && doc.Ids.TryGetValue(filterId, out var filter)
            && filter.Descendants().FirstOrDefault(x => x.Name.LocalName == "feGaussianBlur") is { } blur)
        {
            // Only the first number of stdDeviation is used ("2 3" gives 2), and the radius is
            // three times it, so 2 gives a radius of 6; a zero or missing deviation adds no
            // effect.
            var deviation = Number(((string?)blur.Attribute("stdDeviation") ?? "0").Split(' ', ',')[0]);
            if (deviation > 0) visual.Effect = new BlurEffect { Radius = deviation * 3, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
        }
        return visual;
    }

    /// <summary>
    /// Builds clip geometry by unioning the shapes inside a clipPath or mask, each with the
    /// fill-rule from its own props. A container with no usable shapes yields Geometry.Empty, which
    /// clips everything away.
    /// </summary>
    static Geometry Clip(System.Xml.Linq.XElement target, Doc doc)
    {
        Geometry? all = null;
        foreach (var e in target.Descendants().Where(x => x.Name.LocalName is "path" or "rect" or "circle" or "ellipse" or "polygon" or "polyline"))
        {
            var props = Props(e, doc);
            var g = Shape(e, props);
            if (g == null) continue;
            // Inside a clipPath the geometry's own transform and every ancestor's transform apply.
            var m = Matrix.Identity;
            // Append multiplies the parent's matrix in after the child's, so the innermost
            // transform acts first; the loop stops before the target, whose own transform is not
            // included.
            for (System.Xml.Linq.XElement? p = e; p != null && p != target; p = p.Parent)
                if ((string?)p.Attribute("transform") is { } t) m.Append(ParseTransform(t));
            // The transform is set on a clone, leaving the geometry Shape returned untouched.
            if (!m.IsIdentity) { g = g.Clone(); g.Transform = new MatrixTransform(m); }
            all = all == null ? g : Geometry.Combine(all, g, GeometryCombineMode.Union, null);
        }
        return all ?? Geometry.Empty;
    }

    /// <summary>
    /// Extracts the id from url(#id), allowing spaces inside the parentheses: "url( #g1 )" gives
    /// g1. Null, or any value without that form, gives null.
    /// </summary>
    static string? Reference(string? value) =>
        value == null || !(Regex.Match(value, @"url\(\s*#([^)\s]+)\s*\)") is { Success: true } m) ? null : m.Groups[1].Value;

    /// <summary>
    /// Coordinates are read from the element's attributes directly, while fill-rule comes from the
    /// props passed in. A rect, circle or ellipse with a non-positive size matches no case and
    /// yields null, as do unknown element names.
    /// </summary>
    static Geometry? Shape(System.Xml.Linq.XElement e, Dictionary<string, string> props)
    {
        var rule = props.GetValueOrDefault("fill-rule") == "evenodd" ? FillRule.EvenOdd : FillRule.Nonzero;
        double A(string name, double fallback = 0) => Number((string?)e.Attribute(name), fallback);
        return e.Name.LocalName switch
        {
            "path" => PathData((string?)e.Attribute("d") ?? "", rule),
            "rect" when A("width") > 0 && A("height") > 0 => RoundRect(A("x"), A("y"), A("width"), A("height"),
                e.Attribute("rx") != null ? A("rx") : A("ry"), e.Attribute("ry") != null ? A("ry") : A("rx")),
            "circle" when A("r") > 0 => new EllipseGeometry(new Point(A("cx"), A("cy")), A("r"), A("r")),
            "ellipse" when A("rx") > 0 && A("ry") > 0 => new EllipseGeometry(new Point(A("cx"), A("cy")), A("rx"), A("ry")),
            "line" => PathData($"M{A("x1").ToString(CultureInfo.InvariantCulture)} {A("y1").ToString(CultureInfo.InvariantCulture)}L{A("x2").ToString(CultureInfo.InvariantCulture)} {A("y2").ToString(CultureInfo.InvariantCulture)}", rule),
            "polygon" => PathData("M" + (string?)e.Attribute("points") + "Z", rule),
            "polyline" => PathData("M" + (string?)e.Attribute("points"), rule),
            _ => null
        };
    }

    /// <summary>
    /// Corner radii are clamped to between zero and half the side: w=10 with rx=8 gives a radius of
    /// 5.
    /// </summary>
    static Geometry RoundRect(double x, double y, double w, double h, double rx, double ry) =>
        new RectangleGeometry(new Rect(x, y, w, h), Math.Min(Math.Max(0, rx), w / 2), Math.Min(Math.Max(0, ry), h / 2));

    /// <summary>
    /// Returns null, meaning no outline, when the width is zero or negative or the stroke paint
    /// resolves to nothing. Width defaults to 1 and the miter limit to 4; one cap value applies to
    /// both ends and to dashes.
    /// </summary>
    static Pen? Stroke(Dictionary<string, string> props, Doc doc)
    {
        var width = Number(props.GetValueOrDefault("stroke-width"), 1);
        if (width <= 0) return null;
        if (Paint(props.GetValueOrDefault("stroke"), Number(props.GetValueOrDefault("stroke-opacity"), 1), doc) is not { } brush) return null;
        PenLineCap Cap(string? value) => value switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };
        return new Pen(brush, width)
        {
            StartLineCap = Cap(props.GetValueOrDefault("stroke-linecap")), EndLineCap = Cap(props.GetValueOrDefault("stroke-linecap")), DashCap = Cap(props.GetValueOrDefault("stroke-linecap")),
            LineJoin = props.GetValueOrDefault("stroke-linejoin") switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
            MiterLimit = Number(props.GetValueOrDefault("stroke-miterlimit"), 4)
        };
    }

    /// <summary>
    /// A url(#id) paint whose target is missing yields null rather than falling back to a colour. A
    /// solid colour carries the opacity on the brush, clamped to 0..1.
    /// </summary>
    static Brush? Paint(string? value, double opacity, Doc doc)
    {
        if (value == null || value == "none" || value == "transparent") return null;
        if (Reference(value) is { } id)
            return doc.Ids.TryGetValue(id, out var gradient) ? Gradient(gradient, doc, opacity) : null;
        if (ParseColor(value) is not { } color) return null;
        return new SolidColorBrush(color) { Opacity = Math.Clamp(opacity, 0, 1) };
    }

    /// <summary>
    /// Accepts currentColor (drawn as black), #rgb, #rgba, #rrggbb, #rrggbbaa, rgb() and rgba()
    /// with plain numbers, and whatever WPF's ColorConverter recognises; anything else gives null.
    /// </summary>
    public static Color? ParseColor(string value)
    {
        value = value.Trim();
        if (value == "currentColor") return Colors.Black;
        if (value.StartsWith('#'))
        {
            var hex = value[1..];
            // Short forms double each digit: "#f80" becomes "ff8800".
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => $"{c}{c}"));
            if (hex.Length is 6 or 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n))
                return hex.Length == 6
                    ? Color.FromRgb((byte)(n >> 16), (byte)(n >> 8), (byte)n)
                    : Color.FromArgb((byte)n, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8));
            return null;
        }
        // Channels are clamped to 0..255 and the optional fourth value is a 0..1 alpha scaled by
        // 255, defaulting to 1: rgba(300,0,0,0.5) gives R=255 and A=127.
        var rgb = Regex.Match(value, @"^rgba?\(\s*([\d.]+)\s*,\s*([\d.]+)\s*,\s*([\d.]+)\s*(?:,\s*([\d.]+)\s*)?\)$");
        if (rgb is { Success: true })
            return Color.FromArgb((byte)Math.Clamp(Number(rgb.Groups[4].Value, 1) * 255, 0, 255),
                (byte)Math.Clamp(Number(rgb.Groups[1].Value), 0, 255), (byte)Math.Clamp(Number(rgb.Groups[2].Value), 0, 255), (byte)Math.Clamp(Number(rgb.Groups[3].Value), 0, 255));
        try { return (Color?)ColorConverter.ConvertFromString(value); } catch (FormatException) { return null; }
    }

    // Resolves an attribute by following the href chain of linked gradients.
    static string? Inherit(System.Xml.Linq.XElement gradient, string name, Doc doc)
    {
        System.Xml.Linq.XElement? current = gradient;
        // The chain is followed at most eight elements deep, which also ends loops where gradients
        // link back to each other; the first element carrying the attribute wins.
        for (var i = 0; current != null && i < 8; current = Linked(current, doc), i++)
            if ((string?)current.Attribute(name) is { } value) return value;
        return null;
    }

    /// <summary>
    /// Accepts any attribute whose local name is href, namespaced or not, and only same-document
    /// references that start with #.
    /// </summary>
    static System.Xml.Linq.XElement? Linked(System.Xml.Linq.XElement e, Doc doc) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value is { Length: > 0 } href && href.StartsWith('#') && doc.Ids.TryGetValue(href[1..], out var target) ? target : null;

    /// <summary>
    /// Builds a WPF gradient brush from a linear or radial gradient element, returning null when no
    /// stops are found, so the shape goes unpainted. Position attributes are resolved along the
    /// href chain through V.
    /// </summary>
    static Brush? Gradient(System.Xml.Linq.XElement gradient, Doc doc, double opacity)
    {
        double V(string name, double fallback) => Number(Inherit(gradient, name, doc), fallback);
        var stops = new GradientStopCollection();
        System.Xml.Linq.XElement? current = gradient;
        // Stops come from the first element along the href chain, up to eight deep, that has any
        // stop children; stops on elements further along are ignored.
        for (var i = 0; current != null && i < 8; i++)
        {
            var source = current.Elements().Where(x => x.Name.LocalName == "stop").ToList();
            if (source.Count > 0)
            {
                var previous = 0.0;
                foreach (var stop in source)
                {
                    var p = Props(stop, doc);
                    // Offsets are clamped to 0..1 and never decrease: offsets 0.5 then 0.3 become
                    // 0.5 and 0.5. A percentage such as 50% reads as 0.5.
                    var offset = Math.Max(previous, Math.Clamp(Number(p.GetValueOrDefault("offset")), 0, 1));
                    previous = offset;
                    // A missing stop-color defaults to black, and an unparsable one is also black.
                    if (ParseColor(p.GetValueOrDefault("stop-color") ?? "#000") is not { } color) color = Colors.Black;
                    // stop-opacity scales the colour's own alpha, so a colour with alpha 0x80 and
                    // stop-opacity 0.5 ends with alpha 64.
                    color.A = (byte)Math.Round(color.A * Math.Clamp(Number(p.GetValueOrDefault("stop-opacity"), 1), 0, 1));
                    stops.Add(new GradientStop(color, offset));
                }
                break;
            }
            current = Linked(current, doc);
        }
        if (stops.Count == 0) return null;
        // With userSpaceOnUse coordinates are absolute; otherwise they are fractions of the
        // shape's bounding box.
        var userSpace = Inherit(gradient, "gradientUnits", doc) == "userSpaceOnUse";
        GradientBrush result;
        if (gradient.Name.LocalName == "linearGradient")
            result = new LinearGradientBrush(stops, new Point(V("x1", 0), V("y1", 0)), new Point(V("x2", 1), V("y2", 0)));
        else
        {
            var cx = V("cx", .5); var cy = V("cy", .5); var r = V("r", .5);
            // The radial defaults put the centre at 0.5 with radius 0.5, and the focal point
            // defaults to the centre.
            result = new RadialGradientBrush(stops) { Center = new Point(cx, cy), GradientOrigin = new Point(V("fx", cx), V("fy", cy)), RadiusX = r, RadiusY = r };
        }
        result.MappingMode = userSpace ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
        // Colours blend in linear scRGB rather than sRGB.
        result.ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation;
        if (Inherit(gradient, "gradientTransform", doc) is { } transform)
        {
            var m = new MatrixTransform(ParseTransform(transform));
            // RelativeTransform works in the same bounding-box space as the relative mapping, so
            // it is the matching target when units are not userSpaceOnUse.
            if (userSpace) result.Transform = m; else result.RelativeTransform = m;
        }
        result.Opacity = Math.Clamp(opacity, 0, 1);
        return result;
    }

    /// <summary>
    /// Parses an SVG transform list into one matrix. WPF multiplies row vectors, so t * result
    /// makes each later function act before the earlier ones: "translate(10,0) scale(2)" maps (1,0)
    /// to (2,0) and then to (12,0).
    /// </summary>
    public static Matrix ParseTransform(string text)
    {
        var result = Matrix.Identity;
        foreach (Match match in Regex.Matches(text, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
        {
            // Arguments are pulled out with a number pattern, so spaces and commas both separate
            // them; matrix needs exactly six numbers, or it contributes the identity.
            var a = Regex.Matches(match.Groups[2].Value, @"[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?").Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
            double At(int i, double fallback = 0) => i < a.Length ? a[i] : fallback;
            Matrix t = match.Groups[1].Value switch
            {
                "matrix" when a.Length == 6 => new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]),
                "translate" => new Matrix(1, 0, 0, 1, At(0), At(1)),
                "scale" => new Matrix(At(0, 1), 0, 0, At(1, At(0, 1)), 0, 0),
                "rotate" => Rotation(At(0), At(1), At(2)),
                "skewX" => new Matrix(1, 0, Math.Tan(At(0) * Math.PI / 180), 1, 0, 0),
                "skewY" => new Matrix(1, Math.Tan(At(0) * Math.PI / 180), 0, 1, 0, 0),
                _ => Matrix.Identity
            };
            result = t * result;
        }
        return result;
    }

    static Matrix Rotation(double degrees, double cx, double cy)
    {
        var result = Matrix.Identity;
        result.RotateAt(degrees, cx, cy);
        return result;
    }

    // This preserves SVG's elliptical arc semantics instead of flattening arcs to line segments.
    public static Geometry PathData(string d, FillRule rule)
    {
        // Builds one PathGeometry with a figure per subpath. Parsing stops at the first malformed
        // command or value and returns everything built so far.
        var geometry = new PathGeometry { FillRule = rule };
        var i = 0;
        PathFigure? figure = null;
        var current = new Point();
        var start = new Point();
        var control = new Point();
        var command = ' ';
        var previousCommand = ' ';
        // Skips whitespace and commas between tokens.
        void SkipSeparators()
        {
            while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
        }
        // Reads one number at i: an optional sign, digits, an optional fraction, then an exponent
        // only when digits follow it. With no digits i is restored and false returned. A second
        // dot or sign ends the token, so "1.5.5" reads as 1.5 and .5, and "-1-2" as -1 and -2.
        bool Value(out double value)
        {
            SkipSeparators();
            value = 0;
            var begin = i;
            if (i < d.Length && (d[i] == '+' || d[i] == '-')) i++;
            var digits = false;
            while (i < d.Length && char.IsDigit(d[i])) { i++; digits = true; }
            if (i < d.Length && d[i] == '.') { i++; while (i < d.Length && char.IsDigit(d[i])) { i++; digits = true; } }
            if (!digits) { i = begin; return false; }
            if (i < d.Length && (d[i] == 'e' || d[i] == 'E'))
            {
                var exponent = i; i++;
                if (i < d.Length && (d[i] == '+' || d[i] == '-')) i++;
                if (i < d.Length && char.IsDigit(d[i])) while (i < d.Length && char.IsDigit(d[i])) i++;
                else i = exponent;
            }
            return double.TryParse(d.AsSpan(begin, i - begin), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        // Arc flags are single characters, so the compact "a1 1 0 0110,10" reads large 0, sweep 1
        // and the end point (10,10).
        bool Flag(out bool value)
        {
            SkipSeparators(); value = false;
            if (i < d.Length && d[i] is '0' or '1') { value = d[i++] == '1'; return true; }
            return false;
        }
        // Appends a segment, opening a new figure at the current point when none is open, as
        // happens after Z when drawing continues without an M.
        void Add(PathSegment segment)
        {
            if (figure == null) { figure = new PathFigure { StartPoint = current, IsFilled = true }; geometry.Figures.Add(figure); start = current; }
            figure.Segments.Add(segment);
        }
        while (true)
        {
            SkipSeparators();
            if (i >= d.Length) break;
            // A letter sets the command, except e and E, which belong to exponents. Otherwise the
            // previous command repeats with new numbers, and data that starts with numbers stops
            // parsing.
            if (char.IsLetter(d[i]) && d[i] is not ('e' or 'E')) command = d[i++];
            else if (command == ' ') break;
            var relative = char.IsLower(command);
            // Relative commands offset from the point where the segment begins, captured before
            // the switch updates current.
            var origin = relative ? current : new Point();
            Point P(double x, double y) => new(origin.X + x, origin.Y + y);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    if (!Value(out var mx) || !Value(out var my)) return geometry;
                    current = P(mx, my); start = current; figure = new PathFigure { StartPoint = current, IsFilled = true }; geometry.Figures.Add(figure);
                    // Extra coordinate pairs after a move are lines, relative or absolute to match
                    // the move.
                    command = relative ? 'l' : 'L';
                    break;
                case 'L':
                    if (!(Value(out var lx) && Value(out var ly))) return geometry; current = P(lx, ly); Add(new LineSegment(current, true)); break;
                case 'H':
                    if (!Value(out var hx)) return geometry; current = new Point(relative ? current.X + hx : hx, current.Y); Add(new LineSegment(current, true)); break;
                case 'V':
                    if (!Value(out var vy)) return geometry; current = new Point(current.X, relative ? current.Y + vy : vy); Add(new LineSegment(current, true)); break;
                case 'C':
                    if (!(Value(out var c1x) && Value(out var c1y) && Value(out var c2x) && Value(out var c2y) && Value(out var ex) && Value(out var ey))) return geometry;
                    // The second control point is kept for a following S to reflect.
                    control = P(c2x, c2y); current = P(ex, ey); Add(new BezierSegment(P(c1x, c1y), control, current, true)); break;
                case 'S':
                    if (!(Value(out var sx2) && Value(out var sy2) && Value(out var sex) && Value(out var sey))) return geometry;
                    // S reflects the previous control point through the current point only after C
                    // or S; otherwise the first control point is the current point. With current
                    // (10,10) and previous control (8,6) it is (12,14).
                    var first = "CcSs".Contains(previousCommand) ? new Point(2 * current.X - control.X, 2 * current.Y - control.Y) : current;
                    control = P(sx2, sy2); current = P(sex, sey); Add(new BezierSegment(first, control, current, true)); break;
                case 'Q':
                    if (!(Value(out var qx) && Value(out var qy) && Value(out var qex) && Value(out var qey))) return geometry;
                    control = P(qx, qy); current = P(qex, qey); Add(new QuadraticBezierSegment(control, current, true)); break;
                case 'T':
                    if (!(Value(out var tex) && Value(out var tey))) return geometry;
                    // T reflects the quadratic control point in the same way after Q or T, and
                    // stores the result so a further T can reflect it again.
                    control = "QqTt".Contains(previousCommand) ? new Point(2 * current.X - control.X, 2 * current.Y - control.Y) : current;
                    current = P(tex, tey); Add(new QuadraticBezierSegment(control, current, true)); break;
                case 'A':
                    if (!(Value(out var rx) && Value(out var ry) && Value(out var rotation) && Flag(out var large) && Flag(out var sweep) && Value(out var ax) && Value(out var ay))) return geometry;
                    var end = P(ax, ay);
                    // An arc that ends at the current point draws nothing, and a zero radius makes
                    // it a straight line. The signs of the radii are dropped, and sweep flag 1
                    // becomes clockwise in WPF's y-down space.
                    if (end != current)
                    {
                        if (rx == 0 || ry == 0) Add(new LineSegment(end, true));
                        else Add(new ArcSegment(end, new Size(Math.Abs(rx), Math.Abs(ry)), rotation, large, sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
                    }
                    current = end; break;
                // Z closes the figure, returns to its start and clears the command, so bare
                // numbers after Z end parsing; continue skips the update below because
                // previousCommand is already set.
                case 'Z': if (figure != null) figure.IsClosed = true; figure = null; current = start; previousCommand = 'Z'; command = ' '; continue;
                default: return geometry;
            }
            // For M this stores L or l, since the command was swapped above.
            previousCommand = command;
        }
        return geometry;
    }

    /// <summary>
    /// Lookup tables for one parsed document, shared by all calls that work on it: element ids to
    /// elements, and class names to their declarations.
    /// </summary>
    sealed class Doc
    {
        public readonly Dictionary<string, System.Xml.Linq.XElement> Ids = new();
        public readonly Dictionary<string, Dictionary<string, string>> Classes = new();
    }
}
