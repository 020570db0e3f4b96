/*
 * Turns a shape code into a diagram. Aliases are first rewritten to a canonical code. If that code
 * is listed as having a PNG and SC-{code}.png exists under Resources/Shapes beside the executing
 * assembly, a PNG result is returned. Otherwise an inline SVG is built from fixed templates. The
 * folder path is cached in a static field only once found, so a failed lookup is retried on the
 * next call. TryGetPngPath is a thin wrapper over Resolve.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RenvaRix.Core.Schedules
{
    /// <summary>
    /// Looks up SC-XX bar-bending diagrams: a bundled PNG when one exists,
    /// otherwise an inline SVG fallback.
    /// </summary>
    public static class ShapeDiagramLibrary
    {
        /// <summary>
        /// Null means not yet found rather than known absent, so ShapesFolder keeps probing until
        /// the folder exists.
        /// </summary>
        private static string _shapesFolderCached;

        /// <summary>
        /// The SVG viewBox size and colours below are shared by both SVG templates.
        /// </summary>
        private const int SvgW = 120;
        private const int SvgH = 80;
        private const string BarColor = "#1F3864";
        private const string LabelColor = "#374151";
        private const string DimColor = "#6B7280";

        // Shape codes that have a bundled SC-XX.png.
        private static readonly HashSet<string> _hasPng = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "20", "32", "33", "34", "35", "36", "37", "38", "39", "41", "42", "43", "45", "48", "49",
            "51", "52", "53", "54", "55", "60", "62", "65", "72", "73", "74", "75", "81", "83", "85", "86",
            "99-38", "99-45", "99-60"
        };

        // Shape code aliases mapped to the code whose diagram is drawn.
        private static readonly Dictionary<string, string> _alias = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "00", "20" },
            { "11", "32" },
            { "21", "35" },
            { "44", "81" },
            { "63", "51" }
        };

        /// <summary>
        /// Codes are compared ordinally and case-sensitively, and a null code is treated as empty.
        /// An alias is applied once; for example, "11" becomes "32".
        /// </summary>
        public static ShapeDiagram Resolve(string shapeCode)
        {
            var canonical = shapeCode ?? string.Empty;
            if (_alias.TryGetValue(canonical, out var alias))
                canonical = alias;

            // A listed code whose file is missing on disk falls through to the SVG path. For most
            // such codes that gives an unresolved placeholder.
            if (_hasPng.Contains(canonical))
            {
                var png = TryFindPng(canonical);
                if (!string.IsNullOrEmpty(png) && File.Exists(png))
                    return new ShapeDiagram { Kind = ShapeDiagram.Source.PngFile, PngPath = png, ShapeCode = canonical, IsResolved = true };
            }

            return BuildSvgFallback(canonical);
        }

        /// <summary>
        /// Legacy path resolver — returns the PNG path, or empty when no PNG exists.
        /// Prefer <see cref="Resolve"/> so callers can fall back to SVG.
        /// </summary>
        public static string TryGetPngPath(string shapeCode)
        {
            var diag = Resolve(shapeCode);
            // Returns an empty string, never null, whenever Resolve produced an SVG.
            return diag.Kind == ShapeDiagram.Source.PngFile ? diag.PngPath : string.Empty;
        }

        /// <summary>
        /// Absolute path of the bundled SC-XX.png folder; null when the assembly is not
        /// loaded from disk or the folder is absent.
        /// </summary>
        public static string ShapesFolder()
        {
            if (_shapesFolderCached != null) return _shapesFolderCached;
            try
            {
                // An assembly with no directory on disk returns null. Any exception from these
                // calls is swallowed below and also yields null.
                var dll = Assembly.GetExecutingAssembly().Location;
                var dir = Path.GetDirectoryName(dll);
                if (string.IsNullOrEmpty(dir)) return null;
                var shapes = Path.Combine(dir, "Resources", "Shapes");
                if (Directory.Exists(shapes))
                {
                    _shapesFolderCached = shapes;
                    return shapes;
                }
            }
            catch
            {
                /* swallow — caller gets null */
            }
            return null;
        }

        // private helpers

        private static string TryFindPng(string code)
        {
            var folder = ShapesFolder();
            // No folder gives null, and Resolve treats that the same as a missing file.
            if (string.IsNullOrEmpty(folder)) return null;
            var fileName = $"SC-{code}.png";
            // Existence is not checked here; Resolve checks File.Exists before using the path.
            return Path.Combine(folder, fileName);
        }

        private static ShapeDiagram BuildSvgFallback(string code)
        {
            string svg;
            bool resolved = true;
            // Only "67" and "99" have dedicated SVGs and count as resolved. Any other code,
            // including empty, gets the "?" placeholder with IsResolved false.
            switch (code)
            {
                case "67":
                    svg = SvgCircularLink();
                    break;
                case "99":
                    svg = SvgPlaceholder("Non-standard", "99");
                    break;
                default:
                    svg = SvgPlaceholder("?", code);
                    resolved = false;
                    break;
            }
            return new ShapeDiagram { Kind = ShapeDiagram.Source.InlineSvg, SvgString = svg, ShapeCode = code, IsResolved = resolved };
        }

        private static string SvgCircularLink()
        {
            return $@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 {SvgW} {SvgH}"" preserveAspectRatio=""xMidYMid meet"">
<circle cx=""{SvgW / 2}"" cy=""{SvgH / 2}"" r=""28"" fill=""none"" stroke=""{BarColor}"" stroke-width=""3""/>
<text x=""{SvgW / 2}"" y=""{SvgH - 6}"" font-size=""10"" fill=""{LabelColor}"" font-family=""sans-serif"" text-anchor=""middle"">Circular link</text>
</svg>";
        }

        private static string SvgPlaceholder(string glyph, string code)
        {
            // An empty code is labelled "??" so the placeholder caption is never blank.
            var safeCode = string.IsNullOrEmpty(code) ? "??" : code;
            return $@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 {SvgW} {SvgH}"" preserveAspectRatio=""xMidYMid meet"">
<text x=""{SvgW / 2}"" y=""{SvgH / 2 + 8}"" font-size=""28"" fill=""{LabelColor}"" font-family=""sans-serif"" text-anchor=""middle"">{Escape(glyph)}</text>
<text x=""{SvgW / 2}"" y=""{SvgH - 8}"" font-size=""10"" fill=""{DimColor}"" font-family=""sans-serif"" text-anchor=""middle"">SC {Escape(safeCode)}</text>
</svg>";
        }

        /// <summary>
        /// Escapes the four XML-special characters that can appear in the templates. The ampersand
        /// goes first so the entities added afterwards are not escaped again; for example, "a&lt;b"
        /// becomes "a&amp;lt;b".
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }

}
