// Replacement for QuestPDF, drawn with SkiaSharp: text styles, fonts and the text block.
// Text wraps at spaces (and starts a new line at '\n'); each line is as tall as its largest
// font's spacing, with the baseline one ascent below the line top. Leaves out: hyphenation,
// justification and line alignment, kerning and ligatures (no shaping), right-to-left text,
// per-glyph font fallback, letter and line spacing settings, decorations and page numbers.

using SkiaSharp;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    /// <summary>Font family, size, colour, weight and slant; unset values come from the page default.</summary>
    public sealed class TextStyle
    {
        internal static readonly TextStyle Empty = new();

        private TextStyle()
        {
        }

        internal string? Family { get; private init; }
        internal float? Size { get; private init; }
        internal string? Color { get; private init; }
        internal int? Weight { get; private init; }
        internal bool? IsItalic { get; private init; }

        /// <summary>Style with the given font family.</summary>
        public TextStyle FontFamily(string family) => With(family: family);

        /// <summary>Style with the given font size, in points.</summary>
        public TextStyle FontSize(float size) => With(size: size);

        /// <summary>Style with the given colour, "#RRGGBB" or "#AARRGGBB".</summary>
        public TextStyle FontColor(string color)
        {
            ColorParser.Parse(color);
            return With(color: color);
        }

        internal TextStyle With(string? family = null, float? size = null, string? color = null, int? weight = null, bool? italic = null) => new()
        {
            Family = family ?? Family,
            Size = size ?? Size,
            Color = color ?? Color,
            Weight = weight ?? Weight,
            IsItalic = italic ?? IsItalic
        };

        /// <summary>This style with its unset values taken from the fallback.</summary>
        internal TextStyle Over(TextStyle fallback) => new()
        {
            Family = Family ?? fallback.Family,
            Size = Size ?? fallback.Size,
            Color = Color ?? fallback.Color,
            Weight = Weight ?? fallback.Weight,
            IsItalic = IsItalic ?? fallback.IsItalic
        };
    }

    /// <summary>A run of text with its own style.</summary>
    internal sealed class TextSpan(string text)
    {
        public string Text { get; } = text;
        public TextStyle Style { get; set; } = TextStyle.Empty;
    }

    /// <summary>A block of spans laid out in lines that wrap at spaces.</summary>
    internal sealed class TextElement : Element
    {
        private const float DefaultSize = 12f;
        private const float Tolerance = 0.01f;

        public List<TextSpan> Spans { get; } = [];

        /// <summary>A piece of one span: a word, a run of spaces, or a line break.</summary>
        private sealed record Piece(string Text, SKFont Font, SKColor Color, float Width, bool IsSpace, bool IsBreak);

        private sealed class Line
        {
            public List<(Piece Piece, float X)> Pieces { get; } = [];
            public float Width, Ascent, Height;
        }

        public override SKSize Measure(PageContext context, SKSize available)
        {
            List<Line> lines = Layout(context, available.Width);
            return new SKSize(lines.Max(l => l.Width), lines.Sum(l => l.Height));
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float top = area.Top;
            foreach (Line line in Layout(context, area.Width))
            {
                float baseline = top + line.Ascent;
                // Neighbouring pieces of the same font and colour go out as one string.
                int i = 0;
                while (i < line.Pieces.Count)
                {
                    (Piece first, float x) = line.Pieces[i];
                    var text = new System.Text.StringBuilder(first.Text);
                    int j = i + 1;
                    while (j < line.Pieces.Count && line.Pieces[j].Piece.Font == first.Font && line.Pieces[j].Piece.Color == first.Color)
                        text.Append(line.Pieces[j++].Piece.Text);
                    using var paint = new SKPaint { Color = first.Color, IsAntialias = true };
                    context.Canvas.DrawText(text.ToString(), area.Left + x, baseline, SKTextAlign.Left, first.Font, paint);
                    i = j;
                }
                top += line.Height;
            }
        }

        /// <summary>Greedy line filling: a word goes to the next line when it would pass the width.</summary>
        private List<Line> Layout(PageContext context, float maxWidth)
        {
            List<Piece> pieces = Split(context, out SKFont firstFont);
            var lines = new List<Line>();
            var line = new Line();
            var pendingSpaces = new List<Piece>();
            float x = 0;

            void Finish()
            {
                Close(line, firstFont);
                lines.Add(line);
                line = new Line();
                pendingSpaces.Clear();
                x = 0;
            }

            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                if (piece.IsBreak)
                {
                    Finish();
                    continue;
                }
                if (piece.IsSpace)
                {
                    // Spaces at the start of a line are dropped; others wait for the next word.
                    if (line.Pieces.Count > 0) pendingSpaces.Add(piece);
                    continue;
                }

                // A word may be made of pieces of several spans that touch without a space.
                int end = i;
                float wordWidth = piece.Width;
                while (end + 1 < pieces.Count && !pieces[end + 1].IsSpace && !pieces[end + 1].IsBreak)
                    wordWidth += pieces[++end].Width;

                float spaceWidth = pendingSpaces.Sum(s => s.Width);
                if (line.Pieces.Count > 0 && x + spaceWidth + wordWidth > maxWidth + Tolerance)
                    Finish();

                foreach (Piece space in pendingSpaces)
                {
                    line.Pieces.Add((space, x));
                    x += space.Width;
                }
                pendingSpaces.Clear();
                for (int k = i; k <= end; k++)
                {
                    line.Pieces.Add((pieces[k], x));
                    x += pieces[k].Width;
                }
                line.Width = x;
                i = end;
            }
            Finish();
            return lines;
        }

        private static void Close(Line line, SKFont emptyLineFont)
        {
            IEnumerable<SKFont> fonts = line.Pieces.Count > 0 ? line.Pieces.Select(p => p.Piece.Font) : [emptyLineFont];
            foreach (SKFont font in fonts)
            {
                line.Ascent = Math.Max(line.Ascent, -font.Metrics.Ascent);
                line.Height = Math.Max(line.Height, font.Spacing);
            }
        }

        /// <summary>Cuts the spans into words, spaces and line breaks, each measured in its font.</summary>
        private List<Piece> Split(PageContext context, out SKFont firstFont)
        {
            var pieces = new List<Piece>();
            firstFont = Resolve(context, Spans.Count > 0 ? Spans[0].Style : TextStyle.Empty).Font;
            foreach (TextSpan span in Spans)
            {
                (SKFont font, SKColor color) = Resolve(context, span.Style);
                string text = span.Text.Replace("\r", "");
                int start = 0;
                while (start < text.Length)
                {
                    char c = text[start];
                    if (c == '\n')
                    {
                        pieces.Add(new Piece("", font, color, 0, false, true));
                        start++;
                        continue;
                    }
                    bool space = IsSpace(c);
                    int end = start;
                    while (end < text.Length && text[end] != '\n' && IsSpace(text[end]) == space) end++;
                    string part = text[start..end];
                    if (!space && Settings.ThrowOnMissingTextGlyphs && !font.ContainsGlyphs(part))
                        throw new InvalidOperationException($"The font \"{font.Typeface.FamilyName}\" cannot draw some characters of \"{part}\".");
                    pieces.Add(new Piece(part, font, color, font.MeasureText(part), space, false));
                    start = end;
                }
            }
            return pieces;
        }

        private static bool IsSpace(char c) => c is ' ' or '\t';

        private static (SKFont Font, SKColor Color) Resolve(PageContext context, TextStyle style)
        {
            TextStyle s = style.Over(context.DefaultTextStyle);
            SKTypeface typeface = FontResolver.Find(s.Family, s.Weight ?? 400, s.IsItalic ?? false);
            SKColor color = s.Color is null ? SKColors.Black : ColorParser.Parse(s.Color);
            return (context.GetFont(typeface, s.Size ?? DefaultSize), color);
        }
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>Builds a text block made of styled spans.</summary>
    public sealed class TextDescriptor
    {
        private readonly TextElement _element;

        internal TextDescriptor(TextElement element) => _element = element;

        /// <summary>Adds a run of text; style it through the returned descriptor.</summary>
        public TextSpanDescriptor Span(string? text)
        {
            var span = new TextSpan(text ?? "");
            _element.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    /// <summary>Styles one run of text; every call changes the run and returns it for chaining.</summary>
    public sealed class TextSpanDescriptor
    {
        private readonly TextSpan _span;

        internal TextSpanDescriptor(TextSpan span) => _span = span;

        /// <summary>Font size in points.</summary>
        public TextSpanDescriptor FontSize(float size)
        {
            _span.Style = _span.Style.FontSize(size);
            return this;
        }

        /// <summary>Text colour, "#RRGGBB" or "#AARRGGBB".</summary>
        public TextSpanDescriptor FontColor(string color)
        {
            _span.Style = _span.Style.FontColor(color);
            return this;
        }

        /// <summary>Weight 700.</summary>
        public TextSpanDescriptor Bold() => Weight(700);

        /// <summary>Weight 600.</summary>
        public TextSpanDescriptor SemiBold() => Weight(600);

        /// <summary>Italic slant.</summary>
        public TextSpanDescriptor Italic()
        {
            _span.Style = _span.Style.With(italic: true);
            return this;
        }

        private TextSpanDescriptor Weight(int weight)
        {
            _span.Style = _span.Style.With(weight: weight);
            return this;
        }
    }
}

namespace QuestPDF.Drawing
{
    /// <summary>Fonts available to documents besides those installed on the machine.</summary>
    public static class FontManager
    {
        /// <summary>Loads a TrueType or OpenType font; documents can then ask for it by its family name.</summary>
        public static void RegisterFontFromStream(Stream stream)
        {
            using SKData data = SKData.Create(stream)
                ?? throw new ArgumentException("The stream holds no font data.", nameof(stream));
            SKTypeface typeface = SKTypeface.FromData(data)
                ?? throw new ArgumentException("The stream does not hold a font that can be read.", nameof(stream));
            FontResolver.Register(typeface);
        }
    }

    /// <summary>Finds the typeface for a family, weight and slant: registered fonts first, then the machine's, then the default.</summary>
    internal static class FontResolver
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<(string, int, bool), SKTypeface> Found = new();

        public static void Register(SKTypeface typeface)
        {
            lock (Gate)
            {
                if (!Registered.TryGetValue(typeface.FamilyName, out List<SKTypeface>? faces))
                    Registered[typeface.FamilyName] = faces = [];
                faces.Add(typeface);
                Found.Clear();
            }
        }

        public static SKTypeface Find(string? family, int weight, bool italic)
        {
            lock (Gate)
            {
                var key = (family ?? "", weight, italic);
                if (!Found.TryGetValue(key, out SKTypeface? typeface))
                    Found[key] = typeface = Lookup(family, weight, italic);
                return typeface;
            }
        }

        private static SKTypeface Lookup(string? family, int weight, bool italic)
        {
            SKFontStyleSlant slant = italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            if (!string.IsNullOrEmpty(family))
            {
                if (Registered.TryGetValue(family, out List<SKTypeface>? faces))
                {
                    // Closest weight, with a wrong slant counting as a large weight gap.
                    return faces.MinBy(f => Math.Abs(f.FontWeight - weight) + ((f.FontSlant != SKFontStyleSlant.Upright) == italic ? 0 : 1000))!;
                }
                var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, slant);
                SKTypeface? installed = SKFontManager.Default.MatchFamily(family, style);
                if (installed != null) return installed;
                if (Settings.ThrowOnMissingFontFamilies)
                    throw new InvalidOperationException($"The font family \"{family}\" is neither installed nor registered.");
            }
            return SKTypeface.FromFamilyName(null, weight, (int)SKFontStyleWidth.Normal, slant) ?? SKTypeface.Default;
        }
    }
}
