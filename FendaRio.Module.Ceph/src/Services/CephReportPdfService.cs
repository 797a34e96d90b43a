/*
 * Builds a cephalometric report as a PDF in memory with QuestPDF's fluent API and returns its
 * bytes. Every value comes from the parameters; no patient record is read. PdfPrintEngine is set
 * up first. It then supplies the watermark, clinic header and stamp-and-signature box around the
 * body. The body stacks, in order: an identification panel; a row with the optional annotated
 * tracing beside the metrics table; the automatic summary; and the practitioner's notes.
 */
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FendaRio.Module.Ceph.Models;
using FendaRio.Core.Printing;
using FendaRio.Core.Config;

namespace FendaRio.Module.Ceph.Services
{
    /// <summary>
    /// Génère des rapports PDF céphalométriques professionnels standalone sans dossier patient.
    /// Utilise l'interface premium et imprimable FendaRio (PdfPrintEngine).
    /// </summary>
    public static class CephReportPdfService
    {
        /// <summary>
        /// Blank name or age becomes an underline to fill in by hand. Sex and exam date are printed
        /// unchanged, even when empty. A null or zero-length tracing drops the image column.
        /// </summary>
        public static byte[] GenerateGenericReportPdf(
            string patientName,
            string patientAge,
            string patientSex,
            string examDate,
            double scalePxPerMm,
            string clinicalNotes,
            CephAnalysisReport report,
            ClinicProfile profile,
            byte[]? annotatedTracingPng,
            bool shouldWatermark)
        {
            // Runs the engine's setup before Document.Create, so it comes ahead of any composing
            // or rendering through the engine.
            PdfPrintEngine.EnsureInitialized();

            // Document.Create only describes the layout. The chained GeneratePdf renders it into
            // the returned byte array.
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(13, Unit.Millimetre);
                    page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(8.8f).FontColor("#0F172A"));

                    // Passes the flag through; the engine decides what the page gets when it is
                    // false.
                    PdfPrintEngine.ApplyEvaluationWatermark(page, shouldWatermark);

                    // En-tête standardisé FendaRio
                    page.Header().Element(h => PdfPrintEngine.ComposeClinicHeader(
                        h, profile,
                        "COMPTE RENDU D'ANALYSE CÉPHALOMÉTRIQUE",
                        "Méthodes de Steiner & Tweed • Détection IA Locale Hors-Ligne"));

                    // Column stacks its items top to bottom. The 8-point top padding separates the
                    // body from the header.
                    page.Content().PaddingTop(8).Column(col =>
                    {
                        // 1. Fiche d'identification et méta-données générique
                        col.Item().Border(0.8f).BorderColor("#CBD5E1").Background("#F8FAFC").Padding(7).Row(r =>
                        {
                            // Relative weights 2 and 1 give the identification text two thirds of
                            // the panel width and the class and scale one third.
                            r.RelativeItem(2).Column(c =>
                            {
                                // Whitespace-only names count as blank too.
                                c.Item().Text("Patient(e) : " + (string.IsNullOrWhiteSpace(patientName) ? "________________________________" : patientName)).FontSize(10).Bold();
                                // Age falls back to "____" when blank. The unit "ans" is printed
                                // either way.
                                c.Item().Text($"Âge : {(string.IsNullOrWhiteSpace(patientAge) ? "____" : patientAge)} ans  •  Sexe : {patientSex}  •  Date cliché : {examDate}")
                                    .FontSize(8.5f).FontColor("#475569");
                            });
                            r.RelativeItem(1).AlignRight().Column(c =>
                            {
                                c.Item().AlignRight().Text(report.SkeletalClass).FontSize(10).Bold().FontColor("#0F4C81");
                                // Two decimals in the current culture's format. For example, 11.8
                                // prints as "11.80", or "11,80" under a French culture.
                                c.Item().AlignRight().Text($"Échelle : {scalePxPerMm:0.00} px/mm").FontSize(8).FontColor("#64748B");
                            });
                        });

                        // With an image, the widths left after the 8-point spacer split 1.05 :
                        // 1.35, so the image gets about 44% (1.05 / 2.40). Without it, the table
                        // takes the whole row.
                        col.Item().PaddingTop(8).Row(row =>
                        {
                            // Cliché annoté à gauche (si disponible)
                            if (annotatedTracingPng != null && annotatedTracingPng.Length > 0)
                            {
                                // MaxHeight caps the framed image at 112 mm. FitArea scales the
                                // image inside that box without distorting its aspect ratio.
                                row.RelativeItem(1.05f)
                                   .Border(0.8f).BorderColor("#334155").Background("#0F172A").Padding(3).MaxHeight(112, Unit.Millimetre)
                                   .AlignCenter().AlignMiddle()
                                   .Image(annotatedTracingPng).FitArea();
                                // The gap is added only together with the image, so a table on its
                                // own has no leading space.
                                row.ConstantItem(8);
                            }

                            // Tableau des mesures chiffrées
                            row.RelativeItem(1.35f).Table(table =>
                            {
                                // The three fixed columns take 52 + 48 + 58 = 158 points. The
                                // interpretation column gets whatever width is left.
                                table.ColumnsDefinition(c =>
                                {
                                    c.ConstantColumn(52);
                                    c.ConstantColumn(48);
                                    c.ConstantColumn(58);
                                    c.RelativeColumn();
                                });

                                // QuestPDF repeats a table header on each page when the table
                                // breaks across pages.
                                table.Header(h =>
                                {
                                    // Static local helper shared by the four header cells so they
                                    // have identical background and padding.
                                    static IContainer Th(IContainer x) => x
                                        .Background("#0F4C81")
                                        .PaddingVertical(4)
                                        .PaddingHorizontal(4);

                                    h.Cell().Element(Th).Text("Mesure").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                    h.Cell().Element(Th).AlignCenter().Text("Valeur").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                    h.Cell().Element(Th).AlignCenter().Text("Norme").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                    h.Cell().Element(Th).Text("Interprétation").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                });

                                // Row counter used only for striping: even rows, starting with the
                                // first, are white, and odd rows are light gray.
                                int idx = 0;
                                foreach (var m in report.AllMetrics)
                                {
                                    var bg = idx % 2 == 0 ? "#FFFFFF" : "#F8FAFC";
                                    // Matching is exact. A null, an unlisted value or different
                                    // casing such as "Normal" falls to gray.
                                    string statusColor = m.Severity switch
                                    {
                                        "normal" => "#047857",
                                        "mild" => "#B45309",
                                        "severe" => "#B91C1C",
                                        _ => "#64748B"
                                    };

                                    // Non-static so it captures this iteration's bg, which keeps
                                    // all four cells of a row on one background.
                                    IContainer Td(IContainer x) => x
                                        .Background(bg)
                                        .BorderBottom(0.5f).BorderColor("#E2E8F0")
                                        .PaddingVertical(3.5f)
                                        .PaddingHorizontal(4);

                                    // The table fills cells left to right, row by row. Each metric
                                    // must add exactly four cells, or later rows shift columns.
                                    table.Cell().Element(Td).Text(m.Code).FontSize(8).Bold();
                                    table.Cell().Element(Td).AlignCenter().Text(m.ValueDisplay).FontSize(8).Bold().FontColor(statusColor);
                                    table.Cell().Element(Td).AlignCenter().Text(m.Norm).FontSize(7.5f).FontColor("#64748B");
                                    table.Cell().Element(Td).Text(m.Status).FontSize(7.8f).FontColor(statusColor);
                                    // Incremented after the row is emitted, so the row just
                                    // written kept its parity.
                                    idx++;
                                }
                            });
                        });

                        // 2. Synthèse globale et avis IA
                        col.Item().PaddingTop(10).Border(0.8f).BorderColor("#BFDBFE").Background("#EFF6FF").Padding(8).Column(c =>
                        {
                            c.Item().Text("SYNTHÈSE CÉPHALOMÉTRIQUE AUTOMATIQUE").FontSize(8.2f).Bold().FontColor("#1E3A8A");
                            // Printed as given; an empty summary leaves the blue box with only its
                            // title.
                            c.Item().PaddingTop(2).Text(report.Summary).FontSize(9).SemiBold().FontColor("#0F172A");
                        });

                        col.Item().PaddingTop(8).Border(0.7f).BorderColor("#CBD5E1").Padding(8).Column(c =>
                        {
                            c.Item().Text("OBSERVATIONS & CONCLUSION DU PRATICIEN").FontSize(8.2f).Bold().FontColor("#0F4C81");
                            // MinHeight keeps at least 24 points of writing space when the notes
                            // are short. Blank notes are replaced with a prompt for the
                            // practitioner.
                            c.Item().PaddingTop(3).MinHeight(24)
                                .Text(string.IsNullOrWhiteSpace(clinicalNotes) ? "Diagnostic clinique et orientation thérapeutique à compléter par le praticien." : clinicalNotes)
                                .FontSize(8.5f).FontColor("#334155");
                        });

                        // 3. Cachet & signature standardisé
                        col.Item().Element(box => PdfPrintEngine.ComposeCachetSignatureBox(
                            box, profile, "Aide au diagnostic céphalométrique par IA locale (SmileCeph AI). Validation finale sous la responsabilité du praticien."));
                    });

                    // The footer is drawn on every page the content spans.
                    page.Footer().AlignCenter().Text("FendaRio SmileCeph AI • Rapport générique imprimable (Sans base de données patient — Conforme CNDP)")
                        .FontSize(7).FontColor("#94A3B8");
                });
            })
            .GeneratePdf();
        }
    }
}
