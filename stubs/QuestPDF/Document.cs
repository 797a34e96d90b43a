// Replacement for QuestPDF, drawn with SkiaSharp: the document, its pages and PDF output
// through SkiaSharp's PDF backend (SKDocument.CreatePdf). Each Page(...) gives exactly one PDF
// page. Leaves out: pagination (content that does not fit is cut at the page edge), page
// backgrounds, continuous and landscape sizes, document metadata, PNG and XPS output, and
// the previewer.

using SkiaSharp;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>A document made of pages, turned into PDF bytes on demand.</summary>
    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages = [];

        private Document()
        {
        }

        /// <summary>Composes a document; the handler adds its pages.</summary>
        public static Document Create(Action<DocumentDescriptor> handler)
        {
            var document = new Document();
            handler(new DocumentDescriptor(document._pages));
            return document;
        }

        /// <summary>Lays out and draws every page, and returns the PDF file.</summary>
        public byte[] GeneratePdf()
        {
            using var output = new MemoryStream();
            // Skia rounds the page size to whole raster pixels; at 7200 dpi that keeps the exact
            // size to 1/100 point (A4 stays 595.28 x 841.89 instead of 595 x 842). Nothing here
            // is rasterised, so the value has no other effect. Pictures keep the default
            // lossless encoding.
            SKDocumentPdfMetadata metadata = SKDocumentPdfMetadata.Default;
            metadata.RasterDpi = 7200;
            using (SKDocument pdf = SKDocument.CreatePdf(output, metadata))
            {
                foreach (PageDescriptor page in _pages)
                {
                    SKCanvas canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
                    using (var context = new PageContext(canvas, page.TextStyle))
                        page.Draw(context);
                    pdf.EndPage();
                }
                pdf.Close();
            }
            return output.ToArray();
        }
    }

    /// <summary>Adds pages to a document.</summary>
    public sealed class DocumentDescriptor
    {
        private readonly List<PageDescriptor> _pages;

        internal DocumentDescriptor(List<PageDescriptor> pages) => _pages = pages;

        /// <summary>Adds one page, composed by the handler.</summary>
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }
    }

    /// <summary>
    /// One page: size, margin, default text style, and the header, content and footer stacked
    /// inside the margin, with a foreground drawn over the whole page.
    /// </summary>
    public sealed class PageDescriptor
    {
        private readonly Container _header = new();
        private readonly Container _content = new();
        private readonly Container _footer = new();
        private readonly Container _foreground = new();
        private float _margin;

        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal TextStyle TextStyle { get; private set; } = TextStyle.Empty;

        /// <summary>Paper size; A4 when not set.</summary>
        public void Size(PageSize size) => PageSize = size;

        /// <summary>Same margin on the four sides.</summary>
        public void Margin(float value, Unit unit = Unit.Point) => _margin = value.ToPoints(unit);

        /// <summary>Text style that every text on the page starts from.</summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle.Empty);

        /// <summary>Slot at the top of the page, as tall as its content.</summary>
        public IContainer Header() => _header;

        /// <summary>Slot between header and footer, taking the remaining height.</summary>
        public IContainer Content() => _content;

        /// <summary>Slot at the bottom of the page, as tall as its content.</summary>
        public IContainer Footer() => _footer;

        /// <summary>Slot covering the whole page, drawn over everything else.</summary>
        public IContainer Foreground() => _foreground;

        internal void Draw(PageContext context)
        {
            var page = SKRect.Create(PageSize.Width, PageSize.Height);
            var inner = new SKRect(page.Left + _margin, page.Top + _margin,
                Math.Max(page.Left + _margin, page.Right - _margin), Math.Max(page.Top + _margin, page.Bottom - _margin));

            context.Canvas.ClipRect(page);
            float headerHeight = _header.Measure(context, inner.Size).Height;
            float footerHeight = _footer.Measure(context, new SKSize(inner.Width, Math.Max(0, inner.Height - headerHeight))).Height;
            float contentHeight = Math.Max(0, inner.Height - headerHeight - footerHeight);

            _header.Draw(context, SKRect.Create(inner.Left, inner.Top, inner.Width, headerHeight));
            _content.Draw(context, SKRect.Create(inner.Left, inner.Top + headerHeight, inner.Width, contentHeight));
            _footer.Draw(context, SKRect.Create(inner.Left, inner.Bottom - footerHeight, inner.Width, footerHeight));
            _foreground.Draw(context, page);
        }
    }
}
