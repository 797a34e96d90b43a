/*
 * Builds PDF documents with QuestPDF for the clinic: a one-time setup step (licence, lenient font
 * handling, Windows font registration), reusable composers for an evaluation watermark, a clinic
 * header and a stamp/signature footer, a standalone printer calibration sheet, and helpers that
 * save PDF bytes through a dialog or hand them to the operating system for printing. The composers
 * only add elements to a page or container that the caller supplies, so they expect
 * EnsureInitialized to have run first; GenerateCalibrationSheetPdf calls it itself. The one piece
 * of shared state is the _initialized flag.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Drawing;
using FendaRio.Core.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace FendaRio.Core.Printing
{
    /// <summary>
    /// Moteur PDF avancé : Gestion QuestPDF, Watermark, En-tête, Cachet/Zone signature,
    /// Fichiers éphémères sécurisés et Calibrage digital de l'imprimante.
    /// </summary>
    public static class PdfPrintEngine
    {
        /// <summary>
        /// Set once EnsureInitialized finishes, so later calls skip the settings and the font
        /// registration.
        /// </summary>
        private static bool _initialized;

        public static void EnsureInitialized()
        {
            // Returns at once after the first call, so fonts are registered with FontManager only
            // once per process.
            if (_initialized) return;
            QuestPDF.Settings.License = LicenseType.Community;
            // With both switches off, a missing font family or glyph no longer stops rendering.
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;

            // Registered before the flag is set; font failures are swallowed inside, so
            // initialization still completes.
            TryRegisterWindowsFonts();
            _initialized = true;
        }

        private static void TryRegisterWindowsFonts()
        {
            try
            {
                // Resolves the system Fonts folder, so the lookup does not depend on a fixed drive
                // path.
                string winFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                string[] fonts = new[] { "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf", "seguisb.ttf", "arial.ttf", "arialbd.ttf" };
                foreach (string f in fonts)
                {
                    string full = Path.Combine(winFonts, f);
                    // Files that are not present are skipped, so on a machine with only some of
                    // these fonts only those are registered.
                    if (File.Exists(full))
                    {
                        using FileStream fs = File.OpenRead(full);
                        // The stream is read during this call and disposed right after, because of
                        // the using declaration above.
                        FontManager.RegisterFontFromStream(fs);
                    }
                }
            }
            catch { }
        }

        public static void ApplyEvaluationWatermark(PageDescriptor page, bool shouldWatermark)
        {
            // When the flag is false, the page is left unchanged.
            if (!shouldWatermark) return;

            // Foreground draws over the page content, so the rotated text crosses whatever the
            // body contains.
            page.Foreground()
                .AlignCenter()
                .AlignMiddle()
                .Rotate(-32f)
                .Column(col =>
                {
                    col.Item().AlignCenter().Text("VERSION D'ÉVALUATION")
                        .FontSize(42f)
                        .Bold()
                        .FontColor("#33DC2626");

                    col.Item().AlignCenter().Text("FENDARIO.EXAMPLE — ACTIVER POUR RETIRER")
                        .FontSize(14f)
                        .SemiBold()
                        .FontColor("#33DC2626");
                });
        }

        public static void ComposeClinicHeader(IContainer container, ClinicProfile profile, string docTitle, string subtitle)
        {
            // Two columns in a 3:2 width ratio: practitioner identity on the left, document title
            // and date on the right, over a bottom rule.
            container.BorderBottom(1.2f).BorderColor("#0F4C81").PaddingBottom(8).Row(row =>
            {
                row.RelativeItem(3).Column(col =>
                {
                    // Falls back to DisplayPractitioner when ClinicName is blank, so the first
                    // line is never the missing clinic name.
                    col.Item().Text(string.IsNullOrWhiteSpace(profile.ClinicName) ? profile.DisplayPractitioner : profile.ClinicName)
                        .FontSize(13f)
                        .Bold()
                        .FontColor("#0F4C81");

                    // Needs both names: without a clinic name the practitioner is already on the
                    // first line and would show twice.
                    if (!string.IsNullOrWhiteSpace(profile.ClinicName) && !string.IsNullOrWhiteSpace(profile.PractitionerName))
                    {
                        col.Item().Text(profile.DisplayPractitioner).FontSize(10f).SemiBold().FontColor("#1E293B");
                    }
                    col.Item().Text(profile.Specialty).FontSize(9f).FontColor("#475569");

                    var infoParts = new List<string>();
                    // Optional fields are collected and joined with a separator, so a blank INPE
                    // or phone leaves no empty label or dangling separator.
                    if (!string.IsNullOrWhiteSpace(profile.Inpe)) infoParts.Add($"INPE : {profile.Inpe}");
                    if (!string.IsNullOrWhiteSpace(profile.Phone)) infoParts.Add($"Tél : {profile.Phone}");

                    if (infoParts.Count > 0)
                    {
                        col.Item().Text(string.Join("  •  ", infoParts)).FontSize(8.5f).FontColor("#334155");
                    }
                    if (!string.IsNullOrWhiteSpace(profile.Address) || !string.IsNullOrWhiteSpace(profile.City))
                    {
                        // Trim removes the stray space when only one of Address or City is filled;
                        // for example Address "12 Rue X" with a blank City gives "12 Rue X".
                        col.Item().Text($"{profile.Address} {profile.City}".Trim()).FontSize(8.5f).FontColor("#64748B");
                    }
                });

                row.RelativeItem(2).AlignRight().Column(col =>
                {
                    col.Item().AlignRight().Text(docTitle).FontSize(12f).Bold().FontColor("#0F172A");
                    col.Item().AlignRight().Text(subtitle).FontSize(8.5f).FontColor("#475569");
                    // The date is taken from the local clock when the header is composed, not from
                    // any document field.
                    col.Item().PaddingTop(3).AlignRight().Text($"Date : {DateTime.Now:dd/MM/yyyy}").FontSize(8.5f).SemiBold().FontColor("#334155");
                });
            });
        }

        public static void ComposeCachetSignatureBox(IContainer container, ClinicProfile profile, string leftNote = "")
        {
            // Profile sizes are forced into the allowed ranges: a width of 120 becomes 95 mm, and
            // a height of 10 becomes 22 mm.
            float stampW = (float)Math.Clamp(profile.CachetWidthMm, 50.0, 95.0);
            float stampH = (float)Math.Clamp(profile.CachetHeightMm, 22.0, 48.0);

            container.PaddingTop(10).Row(row =>
            {
                // The relative item takes whatever width the fixed-width stamp box leaves; without
                // the box it spans the whole row.
                row.RelativeItem().AlignBottom().Column(col =>
                {
                    if (!string.IsNullOrWhiteSpace(leftNote))
                    {
                        col.Item().Text(leftNote).FontSize(7.5f).Italic().FontColor("#64748B");
                    }
                    // A dotted blank is printed when City is empty, so the place can be written in
                    // by hand.
                    col.Item().PaddingTop(4).Text($"Fait à {(string.IsNullOrWhiteSpace(profile.City) ? "........................" : profile.City)}, le {DateTime.Now:dd/MM/yyyy}")
                        .FontSize(8.5f).FontColor("#334155");
                });

                // The box is drawn only when the profile asks for it; it has a fixed clamped
                // width, so it keeps its physical size on paper.
                if (profile.ReserveCachetBox)
                {
                    row.ConstantItem(stampW, Unit.Millimetre)
                        .Height(stampH, Unit.Millimetre)
                        .Border(0.8f).BorderColor("#94A3B8")
                        .Background("#F8FAFC")
                        .Padding(5)
                        .Column(col =>
                        {
                            col.Item().AlignCenter().Text("CACHET & SIGNATURE DU PRATICIEN")
                                .FontSize(7.5f).Bold().FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(profile.Inpe))
                            {
                                col.Item().AlignCenter().Text($"INPE : {profile.Inpe}")
                                    .FontSize(7f).FontColor("#64748B");
                            }
                        });
                }
            });
        }

        public static byte[] GenerateCalibrationSheetPdf(string printerName, PrinterCalibration cal)
        {
            EnsureInitialized();
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // A zero margin makes every padding below a distance from the paper edge,
                    // which the calibration markers depend on.
                    page.Margin(0, Unit.Point);
                    page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(9f));

                    // Each marker sits on its own layer, positioned from the top-left corner of
                    // the page, so the markers do not push each other around.
                    page.Content().Layers(layers =>
                    {
                        layers.PrimaryLayer().Background("#FFFFFF");

                        layers.Layer().PaddingLeft(10, Unit.Millimetre).PaddingTop(10, Unit.Millimetre)
                            .Column(col =>
                            {
                                col.Item().Border(1f).BorderColor("#0F4C81").Padding(8).Column(hdr =>
                                {
                                    hdr.Item().Text("FENDARIO SMILEFORM — FEUILLE DE CALIBRAGE IMPRIMANTE (MILLIMÉTRIQUE)")
                                        .FontSize(12f).Bold().FontColor("#0F4C81");
                                    // The format prints a sign for non-zero values and a bare
                                    // value for zero: 1.2 gives "+1.2", -0.5 gives "-0.5", 0 gives
                                    // "0.0".
                                    hdr.Item().PaddingTop(3).Text($"Imprimante : {printerName}  |  Décalage appliqué : X = {cal.OffsetXMm:+0.0;-0.0;0.0} mm, Y = {cal.OffsetYMm:+0.0;-0.0;0.0} mm")
                                        .FontSize(9f).SemiBold().FontColor("#334155");
                                    hdr.Item().PaddingTop(4).Text("Mode d'emploi : Imprimez cette page à l'échelle 100% (Taille réelle / Ne pas ajuster). Mesurez avec une règle la distance réelle entre le bord GAUCHE du papier et le repère A (attendu : 20,0 mm), ainsi que le bord HAUT et le repère A (attendu : 60,0 mm). Saisissez la différence dans SmileForm › Calibrage.")
                                        .FontSize(8.5f).FontColor("#475569");
                                });
                            });

                        // Repère A (20, 60)
                        float rAx = (float)(20.0 + cal.OffsetXMm);
                        // Each marker is drawn at its nominal position shifted by the saved
                        // offset; with OffsetXMm -1.5, marker A starts at 18.5 mm.
                        float rAy = (float)(60.0 + cal.OffsetYMm);
                        // Any coordinate below 2 mm is raised to 2 mm; an offset of -19 would
                        // otherwise put A at 1 mm, so it is drawn at 2 mm.
                        if (rAx < 2) rAx = 2;
                        if (rAy < 2) rAy = 2;

                        layers.Layer().PaddingLeft(rAx, Unit.Millimetre).PaddingTop(rAy, Unit.Millimetre)
                            .Width(50, Unit.Millimetre).Height(20, Unit.Millimetre)
                            .Border(1.2f).BorderColor("#DC2626").Padding(3)
                            .Column(c =>
                            {
                                c.Item().Text("[+] REPÈRE A (20 mm x 60 mm)").FontSize(8f).Bold().FontColor("#DC2626");
                                c.Item().Text("Coin haut-gauche = X:20mm, Y:60mm").FontSize(7f).FontColor("#334155");
                            });

                        // Repère B (100, 140) -> Delta X = 80mm, Delta Y = 80mm
                        float rBx = (float)(100.0 + cal.OffsetXMm);
                        // Same shift and 2 mm floor as marker A, so the 80 mm gap between A and B
                        // is kept unless one of them is clamped.
                        float rBy = (float)(140.0 + cal.OffsetYMm);
                        if (rBx < 2) rBx = 2;
                        if (rBy < 2) rBy = 2;

                        layers.Layer().PaddingLeft(rBx, Unit.Millimetre).PaddingTop(rBy, Unit.Millimetre)
                            .Width(70, Unit.Millimetre).Height(20, Unit.Millimetre)
                            .Border(1.2f).BorderColor("#0F4C81").Padding(3)
                            .Column(c =>
                            {
                                c.Item().Text("[+] REPÈRE B (100 mm x 140 mm)").FontSize(8f).Bold().FontColor("#0F4C81");
                                c.Item().Text("Distance A → B attendue : ΔX = 80 mm, ΔY = 80 mm").FontSize(7f).FontColor("#334155");
                            });

                        // Repère C (20, 240) -> Délimite le bord droit à 20 + 160 = 180mm
                        float rCx = (float)(20.0 + cal.OffsetXMm);
                        // Shares A's X offset, so C's left edge lines up with A's; its 160 mm
                        // width gives the printer's horizontal scale, independent of the offset.
                        float rCy = (float)(240.0 + cal.OffsetYMm);
                        if (rCx < 2) rCx = 2;
                        if (rCy < 2) rCy = 2;

                        layers.Layer().PaddingLeft(rCx, Unit.Millimetre).PaddingTop(rCy, Unit.Millimetre)
                            .Width(160, Unit.Millimetre).Height(22, Unit.Millimetre)
                            .Border(1f).BorderColor("#059669").Padding(4)
                            .Column(c =>
                            {
                                c.Item().Text("[+] REPÈRE C (20 mm x 240 mm) — RÈGLE DE VÉRIFICATION 160 mm").FontSize(8f).Bold().FontColor("#059669");
                                c.Item().Text("La largeur exacte de ce cadre vert doit mesurer 160,0 mm (16,0 cm) à l'impression 100%.").FontSize(7.5f).FontColor("#334155");
                            });
                    });
                });
            }).GeneratePdf();
        }

        public static string? SavePdfDialog(byte[] pdfBytes, string defaultFileName)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Enregistrer le document PDF",
                Filter = "Document PDF (*.pdf)|*.pdf",
                FileName = defaultFileName
            };

            // A WPF-style ShowDialog returns a nullable bool; anything other than true counts as
            // cancelled, and null is returned without writing.
            if (dlg.ShowDialog() != true) return null;
            // Overwrites any existing file at the chosen path; write errors are passed on to the
            // caller.
            File.WriteAllBytes(dlg.FileName, pdfBytes);
            return dlg.FileName;
        }

        public static void OpenEphemeralPdfForPrint(byte[] pdfBytes, SessionPrivacyGuard guard, string prefix = "fendario_doc")
        {
            // The temporary file's location and naming are left to the guard; this method only
            // passes the bytes and the prefix.
            string safePath = guard.CreateEphemeralPdfFile(pdfBytes, prefix);
            // UseShellExecute opens the path with the default PDF handler for that file type; the
            // method returns without waiting for the viewer.
            Process.Start(new ProcessStartInfo(safePath) { UseShellExecute = true });
        }
    }
}
