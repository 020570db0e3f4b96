/*
 * Holds a shape code's diagram, set only at object creation, as either a PNG file path or inline
 * SVG text.
 */
namespace RenvaRix.Core.Schedules
{
    public class ShapeDiagram
    {
        public enum Source { PngFile, InlineSvg }
        public Source Kind { get; init; }
        public bool IsResolved { get; init; }
        public string PngPath { get; init; } = string.Empty;
        public string SvgString { get; init; } = string.Empty;
        public string ShapeCode { get; init; } = string.Empty;
    }
}
