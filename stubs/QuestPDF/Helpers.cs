// Replacement for QuestPDF, drawn with SkiaSharp: settings, units, page sizes and colours.
// Leaves out: licence checks (the licence is only stored), every page size but A4, every
// named colour but white, and units other than points and millimetres.

using SkiaSharp;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Process-wide settings of the PDF engine.</summary>
    public static class Settings
    {
        /// <summary>Licence the application declares; stored, never checked.</summary>
        public static LicenseType? License { get; set; }

        /// <summary>When true, asking for a font family that is not installed nor registered throws; otherwise the default font is used.</summary>
        public static bool ThrowOnMissingFontFamilies { get; set; }

        /// <summary>When true, text with a character that the font cannot draw throws; otherwise the font's missing-glyph box is drawn.</summary>
        public static bool ThrowOnMissingTextGlyphs { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>Licence under which the library is used.</summary>
    public enum LicenseType
    {
        Community
    }

    /// <summary>Length unit accepted by sizes, paddings and margins.</summary>
    public enum Unit
    {
        Point,
        Millimetre
    }

    internal static class UnitConversion
    {
        private const float PointsPerMillimetre = 72f / 25.4f;

        /// <summary>Converts a length to PDF points (1/72 inch).</summary>
        public static float ToPoints(this float value, Unit unit) => unit switch
        {
            Unit.Point => value,
            Unit.Millimetre => value * PointsPerMillimetre,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null)
        };
    }

    internal static class ColorParser
    {
        /// <summary>Reads "#RRGGBB" or "#AARRGGBB".</summary>
        public static SKColor Parse(string hex)
        {
            if (hex is { Length: 7 or 9 } && hex[0] == '#' && SKColor.TryParse(hex, out SKColor color))
                return color;
            throw new ArgumentException($"Colour \"{hex}\" is not in the form #RRGGBB or #AARRGGBB.", nameof(hex));
        }
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Width and height of a page, in points.</summary>
    public sealed class PageSize
    {
        internal PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        internal float Width { get; }

        internal float Height { get; }
    }

    /// <summary>Standard paper sizes.</summary>
    public static class PageSizes
    {
        /// <summary>ISO A4 portrait, 210 x 297 mm.</summary>
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }

    /// <summary>Named colours, as "#RRGGBB" strings.</summary>
    public static class Colors
    {
        /// <summary>Opaque white.</summary>
        public const string White = "#FFFFFF";
    }
}
