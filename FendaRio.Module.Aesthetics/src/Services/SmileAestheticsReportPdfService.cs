/*
 * Builds the one-page golden-proportion report as PDF bytes from an already computed
 * SmileAestheticsReport and the clinic profile. The page stacks, top to bottom: clinic header,
 * patient line, a table with one row per metric, the summary box, the practitioner's notes box,
 * the cachet and signature box, and a footer. The shared header, watermark and cachet parts come
 * from PdfPrintEngine, so this code only supplies titles, texts and colours. Nothing is kept
 * between calls.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FendaRio.Module.Aesthetics.Models;
using FendaRio.Core.Printing;
using FendaRio.Core.Config;

namespace FendaRio.Module.Aesthetics.Services
{
    /// <summary>
    /// Génère le compte rendu PDF d'analyse du sourire (proportion dorée) sans dossier patient.
    /// Utilise l'interface imprimable FendaRio (PdfPrintEngine).
    /// </summary>
    public static class SmileAestheticsReportPdfService
    {
        /// <summary>
        /// Builds the whole report in memory and returns the PDF bytes; nothing is read from or
        /// written to a patient store. A blank name prints as a fill-in line, blank notes as a
        /// prompt.
        /// </summary>
        public static byte[] GenerateReportPdf(
            string patientName,
            string clinicalNotes,
            SmileAestheticsReport report,
            ClinicProfile profile,
            bool shouldWatermark)
        {
            // Called on every generation, before the document is composed.
            PdfPrintEngine.EnsureInitialized();

            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    // A4 with a 13 mm margin (about 36.85 pt) on each side leaves about 521.6 pt
                    // of usable width.
                    page.Size(PageSizes.A4);
                    page.Margin(13, Unit.Millimetre);
                    // Every text starts from this style; the cells below override only size,
                    // weight or colour.
                    page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(8.8f).FontColor("#0F172A"));

                    // The caller's flag decides whether the evaluation watermark is applied to
                    // this page.
                    PdfPrintEngine.ApplyEvaluationWatermark(page, shouldWatermark);

                    // En-tête standardisé FendaRio
                    page.Header().Element(h => PdfPrintEngine.ComposeClinicHeader(
                        h, profile,
                        "ANALYSE ESTHÉTIQUE DU SOURIRE",
                        "Proportion dorée (Golden Ratio) • Largeurs apparentes de face"));

                    // Content fills the height between header and footer on this single page; in
                    // the layout used here, content that does not fit is cut at the page edge
                    // rather than continued.
                    page.Content().PaddingTop(8).Column(col =>
                    {
                        // 1. Identification
                        col.Item().Border(0.8f).BorderColor("#CBD5E1").Background("#F8FAFC").Padding(7)
                            .Text("Patient(e) : " + (string.IsNullOrWhiteSpace(patientName) ? "________________________________" : patientName)).FontSize(10).Bold();

                        // 2. Tableau des rapports
                        col.Item().PaddingTop(8).Table(table =>
                        {
                            // Code, value and norm have fixed widths; the interpretation column
                            // gets whatever width remains.
                            table.ColumnsDefinition(c =>
                            {
                                // Worked widths: 110 + 60 + 80 = 250 pt is fixed, so the
                                // interpretation column gets about 521.6 − 250 = 271.6 pt.
                                c.ConstantColumn(110);
                                c.ConstantColumn(60);
                                c.ConstantColumn(80);
                                c.RelativeColumn();
                            });

                            table.Header(h =>
                            {
                                // Styles the four header cells; the header row is laid out before
                                // the metric rows.
                                static IContainer Th(IContainer x) => x
                                    .Background("#9D174D")
                                    .PaddingVertical(4)
                                    .PaddingHorizontal(4);

                                h.Cell().Element(Th).Text("Rapport").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                h.Cell().Element(Th).AlignCenter().Text("Valeur").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                h.Cell().Element(Th).AlignCenter().Text("Norme").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                                h.Cell().Element(Th).Text("Interprétation").FontSize(7.8f).Bold().FontColor("#FFFFFF");
                            });

                            // idx alternates the row background: the first metric
                            // (lateral/central) is white, the second (canine/lateral) light grey.
                            int idx = 0;
                            foreach (var m in report.AllMetrics)
                            {
                                var bg = idx % 2 == 0 ? "#FFFFFF" : "#F8FAFC";
                                // Any severity other than the two known ones, pending included,
                                // falls back to grey.
                                string statusColor = m.Severity switch
                                {
                                    "normal" => "#047857",
                                    "deviant" => "#B91C1C",
                                    _ => "#64748B"
                                };

                                // Declared inside the loop so each row's cells capture that row's
                                // background.
                                IContainer Td(IContainer x) => x
                                    .Background(bg)
                                    .BorderBottom(0.5f).BorderColor("#E2E8F0")
                                    .PaddingVertical(3.5f)
                                    .PaddingHorizontal(4);

                                // Four cells per metric fill exactly one row of the four-column
                                // table.
                                table.Cell().Element(Td).Text(m.Code).FontSize(8).Bold();
                                // Value and interpretation share the severity colour; a pending
                                // metric shows "—" in grey.
                                table.Cell().Element(Td).AlignCenter().Text(m.ValueDisplay).FontSize(8).Bold().FontColor(statusColor);
                                // The norm text comes prebuilt from the metric, so its decimal
                                // separator follows the culture it was built with.
                                table.Cell().Element(Td).AlignCenter().Text(m.Norm).FontSize(7.5f).FontColor("#64748B");
                                table.Cell().Element(Td).Text(m.Status).FontSize(7.8f).FontColor(statusColor);
                                idx++;
                            }
                        });

                        // 3. Synthèse
                        col.Item().PaddingTop(10).Border(0.8f).BorderColor("#FBCFE8").Background("#FDF2F8").Padding(8).Column(c =>
                        {
                            c.Item().Text("SYNTHÈSE DE LA PROPORTION DORÉE").FontSize(8.2f).Bold().FontColor("#831843");
                            // Either the prompt to enter all three widths or both ratios with
                            // their statuses, as built by the calculator.
                            c.Item().PaddingTop(2).Text(report.Summary).FontSize(9).SemiBold().FontColor("#0F172A");
                        });

                        col.Item().PaddingTop(8).Border(0.7f).BorderColor("#CBD5E1").Padding(8).Column(c =>
                        {
                            c.Item().Text("OBSERVATIONS & CONCLUSION DU PRATICIEN").FontSize(8.2f).Bold().FontColor("#9D174D");
                            // MinHeight keeps room for handwriting when the notes are short or
                            // blank.
                            c.Item().PaddingTop(3).MinHeight(24)
                                .Text(string.IsNullOrWhiteSpace(clinicalNotes) ? "Analyse esthétique et projet thérapeutique à compléter par le praticien." : clinicalNotes)
                                .FontSize(8.5f).FontColor("#334155");
                        });

                        // 4. Cachet & signature standardisé
                        col.Item().Element(box => PdfPrintEngine.ComposeCachetSignatureBox(
                            box, profile, "Largeurs mesurées et saisies par le praticien. Validation finale sous la responsabilité du praticien."));
                    });

                    // Fixed text, the same on every report whatever the licence or profile.
                    page.Footer().AlignCenter().Text("FendaRio SmileAesthetics • Rapport générique imprimable (Sans base de données patient — Conforme CNDP)")
                        .FontSize(7).FontColor("#94A3B8");
                });
            })
            .GeneratePdf();
        }
    }
}
