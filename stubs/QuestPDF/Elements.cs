// Replacement for QuestPDF, drawn with SkiaSharp: the element tree and its layout.
// Every element is first measured (the size it wants within the space offered), then drawn
// into the area its parent gives it. Leaves out: pagination (content that does not fit is
// cut at the page edge), spacing between items, rounded corners, shadows and debug layers.

using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    /// <summary>A slot of the document that takes exactly one child, set through the fluent methods.</summary>
    public interface IContainer
    {
    }

    /// <summary>State shared by all elements while one page is measured and drawn.</summary>
    internal sealed class PageContext(SKCanvas canvas, TextStyle defaultTextStyle) : IDisposable
    {
        private readonly Dictionary<(SKTypeface, float), SKFont> _fonts = new();

        public SKCanvas Canvas { get; } = canvas;

        public TextStyle DefaultTextStyle { get; } = defaultTextStyle;

        /// <summary>Returns a font for the typeface and size, shared for the whole page.</summary>
        public SKFont GetFont(SKTypeface typeface, float size)
        {
            if (!_fonts.TryGetValue((typeface, size), out SKFont? font))
            {
                // Unhinted, linear advances: measured widths match the positions written to the PDF.
                font = new SKFont(typeface, size) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
                _fonts.Add((typeface, size), font);
            }
            return font;
        }

        public void Dispose()
        {
            foreach (SKFont font in _fonts.Values) font.Dispose();
        }
    }

    /// <summary>A node of the layout tree.</summary>
    internal abstract class Element
    {
        /// <summary>Size the element wants when offered the given space.</summary>
        public abstract SKSize Measure(PageContext context, SKSize available);

        /// <summary>Draws the element into the area chosen by its parent.</summary>
        public abstract void Draw(PageContext context, SKRect area);

        protected static SKSize Shrink(SKSize size, float width, float height) =>
            new(Math.Max(0, size.Width - width), Math.Max(0, size.Height - height));
    }

    /// <summary>An element with a single child slot; drawn alone it just passes its area on.</summary>
    internal class Container : Element, IContainer
    {
        public Element? Child { get; private set; }

        /// <summary>Puts the element in this slot and returns it.</summary>
        public T Place<T>(T element) where T : Element
        {
            if (Child != null)
                throw new InvalidOperationException("This container already has content; a container takes a single child.");
            Child = element;
            return element;
        }

        public override SKSize Measure(PageContext context, SKSize available) =>
            Child?.Measure(context, available) ?? SKSize.Empty;

        public override void Draw(PageContext context, SKRect area) => Child?.Draw(context, area);
    }

    /// <summary>Empty space around the child.</summary>
    internal sealed class PaddingElement : Container
    {
        public float Left, Top, Right, Bottom;

        public override SKSize Measure(PageContext context, SKSize available)
        {
            SKSize inner = base.Measure(context, Shrink(available, Left + Right, Top + Bottom));
            return new SKSize(inner.Width + Left + Right, inner.Height + Top + Bottom);
        }

        public override void Draw(PageContext context, SKRect area) =>
            base.Draw(context, new SKRect(area.Left + Left, area.Top + Top,
                Math.Max(area.Left + Left, area.Right - Right), Math.Max(area.Top + Top, area.Bottom - Bottom)));
    }

    /// <summary>Fills its whole area, then draws its child on top.</summary>
    internal sealed class BackgroundElement(SKColor color) : Container
    {
        public override void Draw(PageContext context, SKRect area)
        {
            using var paint = new SKPaint { Color = color, Style = SKPaintStyle.Fill };
            context.Canvas.DrawRect(area, paint);
            base.Draw(context, area);
        }
    }

    /// <summary>Draws lines centred on the edges of its area, over its child; takes no room.</summary>
    internal sealed class BorderElement : Container
    {
        public float Left, Top, Right, Bottom;
        public SKColor Color = SKColors.Black;

        public override void Draw(PageContext context, SKRect area)
        {
            base.Draw(context, area);
            using var paint = new SKPaint { Color = Color, Style = SKPaintStyle.Fill };
            SKCanvas canvas = context.Canvas;
            // Each side is a filled band straddling the edge; the horizontal bands overhang so
            // the corners close.
            float l = Left / 2, t = Top / 2, r = Right / 2, b = Bottom / 2;
            if (Top > 0) canvas.DrawRect(new SKRect(area.Left - l, area.Top - t, area.Right + r, area.Top + t), paint);
            if (Bottom > 0) canvas.DrawRect(new SKRect(area.Left - l, area.Bottom - b, area.Right + r, area.Bottom + b), paint);
            if (Left > 0) canvas.DrawRect(new SKRect(area.Left - l, area.Top, area.Left + l, area.Bottom), paint);
            if (Right > 0) canvas.DrawRect(new SKRect(area.Right - r, area.Top, area.Right + r, area.Bottom), paint);
        }
    }

    /// <summary>Width, Height, MinHeight and MaxHeight: limits on the size of the child.</summary>
    internal sealed class SizeElement : Container
    {
        public float? Width, Height, MinHeight, MaxHeight;

        public override SKSize Measure(PageContext context, SKSize available)
        {
            SKSize child = base.Measure(context, Offer(available));
            return new SKSize(Width ?? child.Width, Clamp(Height ?? child.Height));
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float width = Width ?? area.Width;
            float height = Height ?? (MaxHeight is { } max ? Math.Min(area.Height, max) : area.Height);
            base.Draw(context, SKRect.Create(area.Left, area.Top, width, height));
        }

        private SKSize Offer(SKSize available)
        {
            float height = Height ?? available.Height;
            if (MaxHeight is { } max) height = Math.Min(height, max);
            return new SKSize(Width ?? available.Width, height);
        }

        private float Clamp(float height)
        {
            if (MinHeight is { } min) height = Math.Max(height, min);
            if (MaxHeight is { } max) height = Math.Min(height, max);
            return height;
        }
    }

    internal enum Alignment
    {
        Start,
        Center,
        End
    }

    /// <summary>Gives its child the measured size on one axis and places it within the area.</summary>
    internal sealed class AlignmentElement(Alignment alignment, bool horizontal) : Container
    {
        public override void Draw(PageContext context, SKRect area)
        {
            SKSize child = base.Measure(context, area.Size);
            float free = horizontal ? area.Width - Math.Min(child.Width, area.Width) : area.Height - Math.Min(child.Height, area.Height);
            float offset = alignment switch { Alignment.Center => free / 2, Alignment.End => free, _ => 0 };
            SKRect target = horizontal
                ? SKRect.Create(area.Left + offset, area.Top, area.Width - free, area.Height)
                : SKRect.Create(area.Left, area.Top + offset, area.Width, area.Height - free);
            base.Draw(context, target);
        }
    }

    /// <summary>
    /// Turns its child about the centre of its area. The child keeps its natural size (text in
    /// it does not wrap) and is centred on the area; the turned outline is the measured size.
    /// </summary>
    internal sealed class RotateElement(float degrees) : Container
    {
        private static readonly SKSize Unbounded = new(1e5f, 1e5f);

        public override SKSize Measure(PageContext context, SKSize available)
        {
            SKSize child = base.Measure(context, Unbounded);
            double radians = degrees * Math.PI / 180;
            float cos = (float)Math.Abs(Math.Cos(radians)), sin = (float)Math.Abs(Math.Sin(radians));
            float width = child.Width * cos + child.Height * sin, height = child.Width * sin + child.Height * cos;
            return new SKSize(Math.Min(width, available.Width), Math.Min(height, available.Height));
        }

        public override void Draw(PageContext context, SKRect area)
        {
            SKSize child = base.Measure(context, Unbounded);
            SKCanvas canvas = context.Canvas;
            canvas.Save();
            canvas.RotateDegrees(degrees, area.MidX, area.MidY);
            base.Draw(context, SKRect.Create(area.MidX - child.Width / 2, area.MidY - child.Height / 2, child.Width, child.Height));
            canvas.Restore();
        }
    }

    /// <summary>Items one below the other, each as tall as it needs and as wide as the column.</summary>
    internal sealed class ColumnElement : Element
    {
        public List<Container> Items { get; } = [];

        public override SKSize Measure(PageContext context, SKSize available)
        {
            float width = 0, height = 0;
            foreach (Container item in Items)
            {
                SKSize size = item.Measure(context, new SKSize(available.Width, Math.Max(0, available.Height - height)));
                width = Math.Max(width, size.Width);
                height += size.Height;
            }
            return new SKSize(width, height);
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float y = area.Top;
            foreach (Container item in Items)
            {
                float height = item.Measure(context, new SKSize(area.Width, Math.Max(0, area.Bottom - y))).Height;
                item.Draw(context, SKRect.Create(area.Left, y, area.Width, height));
                y += height;
            }
        }
    }

    /// <summary>Width of a row item or a table column: fixed in points, or a share of what is left.</summary>
    internal readonly record struct Track(float Constant, float Relative)
    {
        /// <summary>Resolves tracks to widths: fixed ones first, the rest shared by weight.</summary>
        public static float[] Widths(IReadOnlyList<Track> tracks, float available)
        {
            float fixedSum = tracks.Sum(t => t.Constant);
            float weightSum = tracks.Sum(t => t.Relative);
            float rest = Math.Max(0, available - fixedSum);
            return tracks.Select(t => t.Relative > 0 ? rest * t.Relative / weightSum : t.Constant).ToArray();
        }

        /// <summary>Width taken by the tracks: all that is offered when one of them is relative.</summary>
        public static float TotalWidth(IReadOnlyList<Track> tracks, float available) =>
            tracks.Any(t => t.Relative > 0) ? available : tracks.Sum(t => t.Constant);
    }

    /// <summary>Items side by side; every item is as tall as the tallest one.</summary>
    internal sealed class RowElement : Element
    {
        public List<(Track Track, Container Item)> Items { get; } = [];

        public override SKSize Measure(PageContext context, SKSize available)
        {
            float[] widths = Track.Widths(Items.Select(i => i.Track).ToList(), available.Width);
            float height = 0;
            for (int i = 0; i < Items.Count; i++)
                height = Math.Max(height, Items[i].Item.Measure(context, new SKSize(widths[i], available.Height)).Height);
            return new SKSize(Track.TotalWidth(Items.Select(i => i.Track).ToList(), available.Width), height);
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float[] widths = Track.Widths(Items.Select(i => i.Track).ToList(), area.Width);
            float x = area.Left;
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].Item.Draw(context, SKRect.Create(x, area.Top, widths[i], area.Height));
                x += widths[i];
            }
        }
    }

    /// <summary>
    /// Cells filling rows left to right, header cells first; each row is as tall as its tallest
    /// cell and every cell of a row gets that height.
    /// </summary>
    internal sealed class TableElement : Element
    {
        public List<Track> Columns { get; } = [];
        public List<Container> HeaderCells { get; } = [];
        public List<Container> Cells { get; } = [];

        public override SKSize Measure(PageContext context, SKSize available)
        {
            float[] widths = Track.Widths(Columns, available.Width);
            float height = RowHeights(context, widths, available.Height).Sum();
            return new SKSize(Track.TotalWidth(Columns, available.Width), height);
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float[] widths = Track.Widths(Columns, area.Width);
            List<float> heights = RowHeights(context, widths, area.Height);
            float y = area.Top;
            List<Container[]> rows = Rows();
            for (int r = 0; r < rows.Count; r++)
            {
                float x = area.Left;
                for (int c = 0; c < rows[r].Length; c++)
                {
                    rows[r][c].Draw(context, SKRect.Create(x, y, widths[c], heights[r]));
                    x += widths[c];
                }
                y += heights[r];
            }
        }

        private List<Container[]> Rows()
        {
            if (Columns.Count == 0)
                throw new InvalidOperationException("A table needs its columns defined with ColumnsDefinition.");
            return HeaderCells.Chunk(Columns.Count).Concat(Cells.Chunk(Columns.Count)).ToList();
        }

        private List<float> RowHeights(PageContext context, float[] widths, float availableHeight)
        {
            var heights = new List<float>();
            float used = 0;
            foreach (Container[] row in Rows())
            {
                float height = 0;
                for (int c = 0; c < row.Length; c++)
                    height = Math.Max(height, row[c].Measure(context, new SKSize(widths[c], Math.Max(0, availableHeight - used))).Height);
                heights.Add(height);
                used += height;
            }
            return heights;
        }
    }

    /// <summary>Layers drawn in order over the same area; the primary layer gives the size.</summary>
    internal sealed class LayersElement : Element
    {
        public List<Container> Layers { get; } = [];
        public Container? Primary { get; set; }

        public override SKSize Measure(PageContext context, SKSize available) =>
            Primary?.Measure(context, available) ?? SKSize.Empty;

        public override void Draw(PageContext context, SKRect area)
        {
            foreach (Container layer in Layers) layer.Draw(context, area);
        }
    }

    /// <summary>A raster picture scaled to its area, keeping its ratio.</summary>
    internal sealed class ImageElement(SKImage image) : Element
    {
        /// <summary>When true the picture fits both width and height; otherwise it takes the full width.</summary>
        public bool FitArea { get; set; }

        public override SKSize Measure(PageContext context, SKSize available)
        {
            float scale = Scale(available);
            return new SKSize(image.Width * scale, image.Height * scale);
        }

        public override void Draw(PageContext context, SKRect area)
        {
            float scale = Scale(area.Size);
            float width = image.Width * scale, height = image.Height * scale;
            var target = SKRect.Create(area.MidX - width / 2, area.Top + (FitArea ? (area.Height - height) / 2 : 0), width, height);
            context.Canvas.DrawImage(image, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
        }

        private float Scale(SKSize available)
        {
            float byWidth = available.Width / image.Width;
            return FitArea ? Math.Min(byWidth, available.Height / image.Height) : byWidth;
        }
    }
}
