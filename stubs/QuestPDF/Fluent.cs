// Replacement for QuestPDF, drawn with SkiaSharp: the fluent methods that fill containers,
// and the descriptors of columns, rows, tables, layers and images.
// Leaves out: spacing between items, table cell spans and explicit cell positions, table
// footers, repeated headers (there is no pagination), SVG and vector images, other image
// scalings than full width and FitArea, and shrink, scale, translate and unconstrained elements.

using SkiaSharp;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Fluent methods that put an element in a container and return the container of its child.</summary>
    public static class ContainerExtensions
    {
        private static Container Slot(IContainer container) =>
            container as Container ?? throw new ArgumentException("Containers come from the document's descriptors.", nameof(container));

        private static PaddingElement Pad(IContainer container, float left, float top, float right, float bottom, Unit unit) =>
            Slot(container).Place(new PaddingElement
            {
                Left = left.ToPoints(unit),
                Top = top.ToPoints(unit),
                Right = right.ToPoints(unit),
                Bottom = bottom.ToPoints(unit)
            });

        /// <summary>Empty space on the four sides.</summary>
        public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, value, value, value, value, unit);

        /// <summary>Empty space above.</summary>
        public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, 0, value, 0, 0, unit);

        /// <summary>Empty space below.</summary>
        public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, 0, 0, 0, value, unit);

        /// <summary>Empty space on the left.</summary>
        public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, value, 0, 0, 0, unit);

        /// <summary>Empty space above and below.</summary>
        public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, 0, value, 0, value, unit);

        /// <summary>Empty space on the left and right.</summary>
        public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) =>
            Pad(container, value, 0, value, 0, unit);

        /// <summary>Line of the given thickness on the four edges, black unless BorderColor follows.</summary>
        public static IContainer Border(this IContainer container, float width) =>
            Slot(container).Place(new BorderElement { Left = width, Top = width, Right = width, Bottom = width });

        /// <summary>Line of the given thickness on the bottom edge.</summary>
        public static IContainer BorderBottom(this IContainer container, float width) =>
            Slot(container).Place(new BorderElement { Bottom = width });

        /// <summary>Colour of the border set just before, "#RRGGBB" or "#AARRGGBB".</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (container is not BorderElement border)
                throw new InvalidOperationException("BorderColor must directly follow Border or BorderBottom.");
            border.Color = ColorParser.Parse(color);
            return border;
        }

        /// <summary>Fills the whole area with a colour, "#RRGGBB" or "#AARRGGBB".</summary>
        public static IContainer Background(this IContainer container, string color) =>
            Slot(container).Place(new BackgroundElement(ColorParser.Parse(color)));

        /// <summary>Fixed width.</summary>
        public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
            Slot(container).Place(new SizeElement { Width = value.ToPoints(unit) });

        /// <summary>Fixed height.</summary>
        public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
            Slot(container).Place(new SizeElement { Height = value.ToPoints(unit) });

        /// <summary>At least this tall.</summary>
        public static IContainer MinHeight(this IContainer container, float value, Unit unit = Unit.Point) =>
            Slot(container).Place(new SizeElement { MinHeight = value.ToPoints(unit) });

        /// <summary>At most this tall.</summary>
        public static IContainer MaxHeight(this IContainer container, float value, Unit unit = Unit.Point) =>
            Slot(container).Place(new SizeElement { MaxHeight = value.ToPoints(unit) });

        /// <summary>Centres the child horizontally.</summary>
        public static IContainer AlignCenter(this IContainer container) =>
            Slot(container).Place(new AlignmentElement(Alignment.Center, horizontal: true));

        /// <summary>Puts the child against the right edge.</summary>
        public static IContainer AlignRight(this IContainer container) =>
            Slot(container).Place(new AlignmentElement(Alignment.End, horizontal: true));

        /// <summary>Centres the child vertically.</summary>
        public static IContainer AlignMiddle(this IContainer container) =>
            Slot(container).Place(new AlignmentElement(Alignment.Center, horizontal: false));

        /// <summary>Puts the child against the bottom edge.</summary>
        public static IContainer AlignBottom(this IContainer container) =>
            Slot(container).Place(new AlignmentElement(Alignment.End, horizontal: false));

        /// <summary>Turns the child about the centre of the area; positive angles turn clockwise.</summary>
        public static IContainer Rotate(this IContainer container, float degrees) =>
            Slot(container).Place(new RotateElement(degrees));

        /// <summary>Applies a reusable style and continues with the container it returns.</summary>
        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        /// <summary>Hands the container to a method that fills it.</summary>
        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        /// <summary>Items stacked one below the other.</summary>
        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
            handler(new ColumnDescriptor(Slot(container).Place(new ColumnElement())));

        /// <summary>Items side by side.</summary>
        public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
            handler(new RowDescriptor(Slot(container).Place(new RowElement())));

        /// <summary>Cells laid out in columns.</summary>
        public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
            handler(new TableDescriptor(Slot(container).Place(new TableElement())));

        /// <summary>Layers drawn over the same area.</summary>
        public static void Layers(this IContainer container, Action<LayersDescriptor> handler) =>
            handler(new LayersDescriptor(Slot(container).Place(new LayersElement())));

        /// <summary>Single-style text; style it through the returned descriptor.</summary>
        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var element = Slot(container).Place(new TextElement());
            return new TextDescriptor(element).Span(text);
        }

        /// <summary>Text made of spans.</summary>
        public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
            handler(new TextDescriptor(Slot(container).Place(new TextElement())));

        /// <summary>PNG or JPEG picture, as wide as its area unless FitArea is chosen.</summary>
        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
        {
            SKImage image = SKImage.FromEncodedData(imageData)
                ?? throw new ArgumentException("The image data cannot be decoded.", nameof(imageData));
            return new ImageDescriptor(Slot(container).Place(new ImageElement(image)));
        }
    }

    /// <summary>Adds items to a column.</summary>
    public sealed class ColumnDescriptor
    {
        private readonly ColumnElement _column;

        internal ColumnDescriptor(ColumnElement column) => _column = column;

        /// <summary>Adds an item below the previous ones.</summary>
        public IContainer Item()
        {
            var item = new Container();
            _column.Items.Add(item);
            return item;
        }
    }

    /// <summary>Adds items to a row.</summary>
    public sealed class RowDescriptor
    {
        private readonly RowElement _row;

        internal RowDescriptor(RowElement row) => _row = row;

        /// <summary>Item of fixed width.</summary>
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(new Track(size.ToPoints(unit), 0));

        /// <summary>Item sharing the width left by the constant items, in proportion to its weight.</summary>
        public IContainer RelativeItem(float size = 1) => Add(new Track(0, size));

        private Container Add(Track track)
        {
            var item = new Container();
            _row.Items.Add((track, item));
            return item;
        }
    }

    /// <summary>Defines the columns, header and cells of a table.</summary>
    public sealed class TableDescriptor
    {
        private readonly TableElement _table;

        internal TableDescriptor(TableElement table) => _table = table;

        /// <summary>Declares the columns, left to right.</summary>
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(_table.Columns));

        /// <summary>Header cells, laid out before all other cells.</summary>
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.HeaderCells));

        /// <summary>Next cell, filling rows left to right.</summary>
        public IContainer Cell() => TableCellDescriptor.Add(_table.Cells);
    }

    /// <summary>Declares table columns.</summary>
    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly List<Track> _columns;

        internal TableColumnsDefinitionDescriptor(List<Track> columns) => _columns = columns;

        /// <summary>Column of fixed width, in points.</summary>
        public void ConstantColumn(float width) => _columns.Add(new Track(width, 0));

        /// <summary>Column sharing the width left by the constant columns, in proportion to its weight.</summary>
        public void RelativeColumn(float size = 1) => _columns.Add(new Track(0, size));
    }

    /// <summary>Adds cells to a table part.</summary>
    public sealed class TableCellDescriptor
    {
        private readonly List<Container> _cells;

        internal TableCellDescriptor(List<Container> cells) => _cells = cells;

        /// <summary>Next cell, filling rows left to right.</summary>
        public IContainer Cell() => Add(_cells);

        internal static Container Add(List<Container> cells)
        {
            var cell = new Container();
            cells.Add(cell);
            return cell;
        }
    }

    /// <summary>Adds layers, drawn in the order they are added over the same area.</summary>
    public sealed class LayersDescriptor
    {
        private readonly LayersElement _layers;

        internal LayersDescriptor(LayersElement layers) => _layers = layers;

        /// <summary>The layer that gives the size of the whole; there is one.</summary>
        public IContainer PrimaryLayer()
        {
            if (_layers.Primary != null)
                throw new InvalidOperationException("Layers have a single primary layer.");
            return _layers.Primary = Add();
        }

        /// <summary>A layer drawn over the previous ones.</summary>
        public IContainer Layer() => Add();

        private Container Add()
        {
            var layer = new Container();
            _layers.Layers.Add(layer);
            return layer;
        }
    }

    /// <summary>Chooses how a picture is scaled.</summary>
    public sealed class ImageDescriptor
    {
        private readonly ImageElement _image;

        internal ImageDescriptor(ImageElement image) => _image = image;

        /// <summary>Scales the picture to fit both the width and the height of its area, keeping its ratio.</summary>
        public void FitArea() => _image.FitArea = true;
    }
}
