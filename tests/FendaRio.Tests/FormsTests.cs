/*
 * Checks the dental claim form PDFs for the insurance organisms, the printer calibration sheet,
 * the patient reset and the French amount-in-words formatter. Each test runs with fr-FR as both
 * culture and UI culture, restored in Dispose, so amounts appear as 350,00. PdfPig reads the PDFs
 * back in two ways: as one whitespace-free string of all letters, or as positioned words on page 1
 * whose coordinates are compared with millimetre positions converted to points.
 */
using System.Globalization;
using FendaRio.Core.Catalogs;
using FendaRio.Core.Config;
using FendaRio.Core.Printing;
using FendaRio.Module.Forms.Models;
using FendaRio.Module.Forms.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

namespace FendaRio.Tests;

public class FormsTests : IDisposable
{
    /// <summary>
    /// A4 height in points, 297 × 72 / 25.4 ≈ 841.89. PDF y grows upward, so a distance from the
    /// top edge is subtracted from it.
    /// </summary>
    private const double PageHeight = 841.89;
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;

    private static readonly ClinicProfile Profile = new()
    {
        PractitionerName = "Amrani", ClinicName = "Cabinet Al Amal", Inpe = "123456789",
        Address = "12 Av. Hassan II", City = "Rabat", Phone = "0537000000"
    };

    // Amounts are formatted with N2, which follows the current culture.
    public FormsTests() => CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");

    public void Dispose() => (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (_culture, _uiCulture);

    /// <summary>
    /// Millimetres to PDF points at 72 points per 25.4 mm, e.g. Mm(42) ≈ 119.06.
    /// </summary>
    private static double Mm(double mm) => mm * 72 / 25.4;

    private static string Flat(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>All letters in drawing order, whitespace removed (robust to wrapping and rotation).</summary>
    private static string TextOf(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Uses letters rather than page text, so spacing and ordering quirks of the extractor
        // don't matter.
        return Flat(string.Concat(doc.GetPages().SelectMany(p => p.Letters).Select(l => l.Value)));
    }

    private static List<Word> WordsOf(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Only page 1 is read; the positional checks below look at content on the first page.
        return doc.GetPage(1).GetWords().ToList();
    }

    /// <summary>A catalog act added the way SmileFormView.OnAddActClick does, plus a typed act ×2: 350 + 2 × 150 = 650 DH.</summary>
    private static DentalClaimForm Form(OrganismType organism, ClaimPrintMode mode = ClaimPrintMode.BlankA4Template)
    {
        // Single throws if the catalog lacks SC-07 or holds it twice.
        var act = MoroccanDentalCatalog.Acts.Single(a => a.Code == "SC-07");
        return new DentalClaimForm
        {
            Organism = organism, PrintMode = mode,
            AssureLastName = "BENNANI", AssureFirstName = "Salma", AssureMatricule = "987654", AssureCin = "AB123456",
            Acts =
            [
                new() { ToothFdi = "16", ActCode = act.Code, KeyLetter = act.KeyLetter, Coefficient = act.Coefficient,
                        Description = act.Label, Quantity = 1, UnitTariffMad = act.DefaultTariffMad },
                new() { ToothFdi = "21", ActCode = "MAN", KeyLetter = "SC", Coefficient = 1,
                        Description = "Attelle de contention", Quantity = 2, UnitTariffMad = 150m }
            ]
        };
    }

    [Fact]
    public void BlankCnssForm_PrintsNamesActsTotalInWordsAndRefund_WatermarkOnlyWhenAsked()
    {
        // The 650 DH total is printed in figures and in words, and the CNSS refund estimate is 70
        // %: 650 × 0.70 = 455,00 DH.
        var form = Form(OrganismType.Cnss);

        var text = TextOf(ClaimFormPdfService.GeneratePdf(form, Profile, new PrinterCalibration(), shouldWatermark: true));

        foreach (var expected in new[]
                 {
                     "BENNANISalma", "Dr.Amrani—CabinetAlAmal", "INPE:123456789",
                     Flat(form.Acts[0].Description), "SC7", "350,00", "Attelledecontention", "300,00",
                     "650,00DH", "Sixcentcinquantedirhams", "(70%):455,00DH", "VERSIOND'ÉVALUATION"
                 })
            Assert.Contains(expected, text);

        // The same form without the watermark keeps the total but loses the watermark text.
        var clean = TextOf(ClaimFormPdfService.GeneratePdf(form, Profile, new PrinterCalibration(), shouldWatermark: false));
        Assert.Contains("650,00DH", clean);
        Assert.DoesNotContain("VERSIOND'ÉVALUATION", clean);
    }

    [Fact]
    public void PecForm_IsATreatmentPlan_WithoutRefundEstimate()
    {
        // A PEC form titles itself as a treatment plan and, unlike the CNSS form, shows no
        // indicative refund estimate.
        var text = TextOf(ClaimFormPdfService.GeneratePdf(Form(OrganismType.Pec), Profile, new PrinterCalibration(), false));

        Assert.Contains("PLANDETRAITEMENT", text);
        Assert.Contains("650,00DH", text);
        Assert.DoesNotContain("Estimationindicative", text);
    }

    /// <summary>
    /// Each row gives the organism, the X and Y offsets in mm, and the expected top of the
    /// insured-name box in mm from the top edge: 46 mm for CNSS, 42 mm for CNOPS.
    /// </summary>
    [Theory]
    [InlineData(OrganismType.Cnss, 0, 0, 46)]
    [InlineData(OrganismType.Cnss, 3, -2, 46)]
    [InlineData(OrganismType.Cnops, 3, -2, 42)]
    public void Overlay_PrintsValuesOnly_AtCalibratedMillimetrePositions(OrganismType organism, double dx, double dy, double nameTopMm)
    {
        var cal = new PrinterCalibration { OffsetXMm = dx, OffsetYMm = dy };
        // Overlay mode prints only the filled values for pre-printed paper, so form labels and
        // headings must be absent.
        var pdf = ClaimFormPdfService.GeneratePdf(Form(organism, ClaimPrintMode.PrePrintedOverlay), Profile, cal, false);

        var text = TextOf(pdf);
        Assert.Contains("BENNANISalma", text);
        Assert.Contains("650,00DH", text);
        Assert.DoesNotContain("ASSURÉ(E)PRINCIPAL(E)", text);
        Assert.DoesNotContain("Désignation", text);

        // The insured name is the topmost "BENNANI" (the beneficiary repeats it lower down).
        var name = WordsOf(pdf).Where(w => w.Text == "BENNANI").MaxBy(w => w.BoundingBox.Top)!;
        // The name starts 42 mm from the left plus the X offset, e.g. Mm(45) ≈ 127.56 pt for dx =
        // 3, within half a point.
        Assert.Equal(Mm(42 + dx), name.Letters[0].StartBaseLine.X, 0.5);
        // For CNSS with dy = −2 the box top is 841.89 − Mm(44) ≈ 717.17 pt. The tallest letter
        // must reach at most 0.1 pt above that and at least 3 pt below.
        double boxTop = PageHeight - Mm(nameTopMm + dy);
        Assert.InRange(name.Letters.Max(l => l.BoundingBox.Top), boxTop - 3, boxTop + 0.1);
    }

    [Fact]
    public void CalibrationSheet_ShowsPrinterAndOffsets_AndMovesMarkAByTheOffset()
    {
        // One sheet without offsets, so the movement of mark A can be measured as a difference.
        var zero = PdfPrintEngine.GenerateCalibrationSheetPdf("HP LaserJet", new PrinterCalibration());
        var moved = PdfPrintEngine.GenerateCalibrationSheetPdf("HP LaserJet", new PrinterCalibration { OffsetXMm = 1.5, OffsetYMm = -2 });

        var text = TextOf(moved);
        Assert.Contains("Imprimante:HPLaserJet", text);
        // fr-FR gives comma decimals, and the offsets carry an explicit sign.
        Assert.Contains("X=+1,5mm,Y=-2,0mm", text);

        // First letter of mark A's title line ("[+] REPÈRE A ..."), the topmost REPÈRE.
        static (double X, double Top) MarkA(byte[] pdf)
        {
            var words = WordsOf(pdf);
            var repere = words.Where(w => w.Text == "REPÈRE").MaxBy(w => w.BoundingBox.Top)!;
            double baseline = repere.Letters[0].StartBaseLine.Y;
            // The leftmost letter sharing that baseline within 0.5 pt marks the start of the line,
            // which begins to the left of the REPÈRE word.
            var first = words.SelectMany(w => w.Letters).Where(l => Math.Abs(l.StartBaseLine.Y - baseline) < 0.5).MinBy(l => l.StartBaseLine.X)!;
            return (first.StartBaseLine.X, repere.BoundingBox.Top);
        }

        var (x0, top0) = MarkA(zero);
        var (x1, top1) = MarkA(moved);
        Assert.InRange(x0, Mm(20) + 3, Mm(20) + 3 + 1.2 + 0.5);
        // 1.5 mm to the right is about 4.25 pt.
        Assert.Equal(Mm(1.5), x1 - x0, 0.1);
        Assert.Equal(Mm(2), top1 - top0, 0.1); // −2 mm from the top edge = 2 mm higher on the page
    }

    [Fact]
    public void NewPatient_ClearsPatientData_KeepsOrganismAndMode_AndWipesPrintFiles()
    {
        var form = Form(OrganismType.Cnops, ClaimPrintMode.PrePrintedOverlay);
        // The beneficiary is made distinct from the insured, so the reset can be seen to restore
        // the default.
        form.BeneficiaryIsInsured = false;
        form.BeneficiaryLastName = "BENNANI";
        var guard = new SessionPrivacyGuard();
        // The printed PDF is written to disk through the guard, giving a real file whose deletion
        // can be checked.
        var printed = guard.CreateEphemeralPdfFile(ClaimFormPdfService.GeneratePdf(form, Profile, new PrinterCalibration(), false), "smileform_cnops");

        form.ResetPatientSession();
        guard.WipeAllEphemeralFiles();

        Assert.Equal((OrganismType.Cnops, ClaimPrintMode.PrePrintedOverlay), (form.Organism, form.PrintMode));
        // Patient fields are emptied and the beneficiary goes back to being the insured.
        Assert.Equal(("", "", "", true), (form.AssureLastName, form.AssureMatricule, form.BeneficiaryLastName, form.BeneficiaryIsInsured));
        Assert.Empty(form.Acts);
        Assert.Equal(0m, form.TotalMad);
        Assert.False(File.Exists(printed));
    }

    /// <summary>
    /// Amounts are passed as double because decimal cannot be an attribute argument, then cast in
    /// the test body. The cases cover French agreement: vingts and cents take an s only when they
    /// end the number (80 and 200, but 92 and 200 000), 71 uses et, and zero takes the singular
    /// dirham.
    /// </summary>
    [Theory]
    [InlineData(0, "Zéro dirham")]
    [InlineData(12.50, "Douze dirhams et cinquante centimes")]
    [InlineData(71, "Soixante et onze dirhams")]
    [InlineData(80, "Quatre-vingts dirhams")]
    [InlineData(92, "Quatre-vingt-douze dirhams")]
    [InlineData(200, "Deux cents dirhams")]
    [InlineData(1450, "Mille quatre cent cinquante dirhams")]
    [InlineData(200_000, "Deux cent mille dirhams")]
    [InlineData(1_000_500, "Un million cinq cents dirhams")]
    public void ToDirhams_WritesTheAmountInFrenchWords(double amount, string expected)
    {
        Assert.Equal(expected, FrenchAmountFormatter.ToDirhams((decimal)amount));
    }
}
