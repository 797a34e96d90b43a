/*
 * Checks the golden-proportion calculator on front-tooth widths and the PDF report built from its
 * result. Lateral/central and canine/lateral ratios are compared with 0.618, and the report test
 * reads the PDF text back with PdfPig to find the ratios, their statuses and the watermark.
 */
using System.Globalization;
using FendaRio.Core.Config;
using FendaRio.Module.Aesthetics.Services;
using UglyToad.PdfPig;
using Xunit;

namespace FendaRio.Tests;

public class AestheticsTests
{
    [Fact]
    public void GoldenWidthsAreConform()
    {
        // Each width is 0.618 times the previous one, so both ratios equal the golden ratio
        // exactly.
        var r = GoldenProportionCalculator.Compute(8.5, 8.5 * 0.618, 8.5 * 0.618 * 0.618);
        Assert.All(r.AllMetrics, m => Assert.Equal("Conforme", m.Status));
        Assert.StartsWith("Proportion dorée", r.Summary);
    }

    [Fact]
    public void WidthsOffTheProportionAreTooNarrowOrTooWide()
    {
        // Lateral/central is 5 / 10 = 0.50, below 0.618, and canine/lateral is 4 / 5 = 0.80, above
        // it.
        var r = GoldenProportionCalculator.Compute(10, 5, 4);
        Assert.Equal("Trop étroite", r.LateralToCentral.Status);
        Assert.Equal("Trop large", r.CanineToLateral.Status);
    }

    /// <summary>
    /// A null width and a zero width are both treated as missing, leaving at least one metric
    /// pending with no value.
    /// </summary>
    [Theory]
    [InlineData(null, 5.5, 3.4)]
    [InlineData(8.5, 5.5, 0.0)]
    public void MissingWidthIsPending(double? central, double? lateral, double? canine)
    {
        var r = GoldenProportionCalculator.Compute(central, lateral, canine);
        Assert.Contains(r.AllMetrics, m => m.Status == "En attente" && m.Value is null);
        Assert.StartsWith("Saisissez les largeurs", r.Summary);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReportPdfHoldsRatiosAndWatermarkOnlyWhenAsked(bool watermark)
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture makes the ratios print as 0.50 and 0.80 with a point; the finally
        // block restores the caller's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var report = GoldenProportionCalculator.Compute(10, 5, 4);
            byte[] bytes = SmileAestheticsReportPdfService.GenerateReportPdf("Amina Benali", "Contrôle", report, new ClinicProfile { ClinicName = "Cabinet Atlas" }, watermark);
            using var pdf = PdfDocument.Open(bytes);
            // All whitespace is dropped because PDF text extraction can split or join words
            // unpredictably, so the expected strings are written without spaces.
            string text = string.Concat(string.Join(" ", pdf.GetPages().Select(p => p.Text)).Where(c => !char.IsWhiteSpace(c)));
            foreach (var s in new[] { "AminaBenali", "0.50", "Tropétroite", "0.80", "Troplarge" })
                Assert.Contains(s, text);
            // The watermark text must appear exactly when the flag is set.
            Assert.Equal(watermark, text.Contains("VERSIOND'ÉVALUATION"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
