/*
 * Builds a one-page A4 dental claim PDF as bytes, in one of two layouts. GeneratePdf readies the
 * print engine and then branches on the form's print mode. The overlay mode prints only black data
 * text at fixed millimetre positions, shifted by printer calibration, for paper that already
 * carries the form. Every other mode draws the whole styled form: header, party blocks, acts
 * table, totals, observations and signature boxes. Both layouts share the engine's watermark step
 * and the French words-amount formatter, and each call builds a fresh QuestPDF document with no
 * shared state.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FendaRio.Core.Config;
using FendaRio.Core.Printing;
using FendaRio.Module.Forms.Models;

namespace FendaRio.Module.Forms.Services;

/// <summary>Exports PDF for blank A4 forms or pre-printed paper via transparent overlay coordinates.</summary>
public static class ClaimFormPdfService
{
    public static byte[] GeneratePdf(DentalClaimForm form, ClinicProfile profile, PrinterCalibration calibration, bool shouldWatermark)
    {
        // Runs before either layout is built; any print mode other than PrePrintedOverlay gets the
        // blank template, and calibration is read only by the overlay.
        PdfPrintEngine.EnsureInitialized();
        if (form.PrintMode != ClaimPrintMode.PrePrintedOverlay)
            return GenerateBlankA4TemplatePdf(form, profile, shouldWatermark);

        return GeneratePrePrintedOverlayPdf(form, profile, calibration, shouldWatermark);
    }

    private static byte[] GenerateBlankA4TemplatePdf(DentalClaimForm form, ClinicProfile profile, bool shouldWatermark)
    {
        // The catalog entry supplies the title, reference code, accent colour and indicative rate
        // used throughout this layout.
        OrganismMeta meta = OrganismCatalog.All[form.Organism];
        // Switches the section-3 title, the justification heading, the cachet note and whether the
        // reimbursement estimate is shown.
        bool isPec = form.Organism == OrganismType.Pec;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(14, Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(9).FontColor("#0F172A"));

                // Passes the flag through; what the watermark looks like is left to the engine.
                PdfPrintEngine.ApplyEvaluationWatermark(page, shouldWatermark);

                page.Header().Column(col =>
                {
                    col.Item().Background(meta.AccentHex).PaddingVertical(7).PaddingHorizontal(10).Row(r =>
                    {
                        r.RelativeItem(3).Column(c =>
                        {
                            c.Item().Text(meta.OfficialTitle).Bold().FontSize(12).FontColor("#FFFFFF");
                            c.Item().Text(meta.ReferenceCode + "  •  Nature : " + form.NatureSoin).FontSize(8).FontColor("#E2E8F0");
                        });
                        r.RelativeItem(1).AlignRight().AlignMiddle().Column(c =>
                        {
                            c.Item().AlignRight().Text("Réf : " + form.ReferenceDossier).Bold().FontSize(8.5f).FontColor("#FFFFFF");
                            // This is the date the PDF is rendered, not any act date.
                            c.Item().AlignRight().Text($"Date : {DateTime.Now:dd/MM/yyyy}").FontSize(8).FontColor("#E2E8F0");
                        });
                    });

                    col.Item().PaddingTop(6).Border(0.8f).BorderColor("#CBD5E1").Background("#F8FAFC").Padding(7).Row(r =>
                    {
                        r.RelativeItem(3).Column(c =>
                        {
                            c.Item().Text("IDENTIFICATION DU PRATICIEN TRAITANT").Bold().FontSize(7.5f).FontColor(meta.AccentHex);
                            // The clinic name is appended after a dash only when present, so an
                            // empty name leaves just the practitioner.
                            c.Item().Text(profile.DisplayPractitioner + (string.IsNullOrWhiteSpace(profile.ClinicName) ? "" : " — " + profile.ClinicName)).Bold().FontSize(9.5f);
                            // Trim strips only the outer whitespace, so an empty city leaves no
                            // trailing space.
                            c.Item().Text($"{profile.Specialty}  •  {profile.Address} {profile.City}".Trim()).FontSize(8.5f).FontColor("#475569");
                        });
                        r.RelativeItem(2).AlignRight().Column(c =>
                        {
                            // A blank INPE prints an underline so it can be filled in by hand.
                            c.Item().AlignRight().Text("INPE : " + (string.IsNullOrWhiteSpace(profile.Inpe) ? "___________________" : profile.Inpe)).Bold().FontSize(9.5f).FontColor("#0F172A");
                            if (!string.IsNullOrWhiteSpace(profile.Phone))
                                c.Item().AlignRight().Text("Tél : " + profile.Phone).FontSize(8.5f).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(profile.Ice))
                                c.Item().AlignRight().Text("ICE : " + profile.Ice).FontSize(8).FontColor("#64748B");
                        });
                    });
                });

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem(1).Border(0.8f).BorderColor("#CBD5E1").Padding(7).Column(c =>
                        {
                            c.Item().Text("1. ASSURÉ(E) PRINCIPAL(E)").Bold().FontSize(8).FontColor(meta.AccentHex);
                            // Trimming first means one missing name part leaves no stray space,
                            // and both missing gives "—" through Fallback.
                            c.Item().PaddingTop(3).Text("Nom & Prénom : " + Fallback((form.AssureLastName + " " + form.AssureFirstName).Trim())).SemiBold();
                            c.Item().Text("N° Immatriculation / Matricule : " + Fallback(form.AssureMatricule));
                            c.Item().Text("N° CIN : " + Fallback(form.AssureCin));
                            if (!string.IsNullOrWhiteSpace(form.AssureEmployerOrPolice))
                                c.Item().Text("Police / Employeur : " + form.AssureEmployerOrPolice);
                        });
                        // 8-point gap between the two party boxes.
                        r.ConstantItem(8);
                        r.RelativeItem(1).Border(0.8f).BorderColor("#CBD5E1").Padding(7).Column(c =>
                        {
                            c.Item().Text("2. BÉNÉFICIAIRE DES SOINS").Bold().FontSize(8).FontColor(meta.AccentHex);
                            c.Item().PaddingTop(3).Text("Nom & Prénom : " + Fallback(form.EffectiveBeneficiaryFullName)).SemiBold();
                            c.Item().Text("Qualité / Lien : " + Fallback(form.BeneficiaryRelation));
                            c.Item().Text("Date de naissance : " + Fallback(form.BeneficiaryBirthDate));
                        });
                    });

                    col.Item().PaddingTop(10).Text(isPec ? "3. PLAN DE TRAITEMENT & DEVIS PROPOSÉ (ENTENTE PRÉALABLE)" : "3. DÉTAIL DES ACTES ET SOINS DENTAIRES EXÉCUTÉS")
                        .Bold().FontSize(8.5f).FontColor(meta.AccentHex);

                    // Honoraires columns remain visible for insurance-ready print/PDF exports.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        // Widths are in points. The fixed columns total 274 pt, and the single
                        // relative Désignation column takes the rest: about 595 − 2×39.7 (14 mm
                        // margins) − 274 ≈ 242 pt.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(62); // Date
                            cols.ConstantColumn(44); // Dent
                            cols.ConstantColumn(58); // Cotation
                            cols.RelativeColumn(4);  // Désignation
                            cols.ConstantColumn(32); // Qté
                            cols.ConstantColumn(78); // Honoraires (DH)
                        });

                        // QuestPDF repeats a table header on every page the table spans.
                        table.Header(h =>
                        {
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).Text("Date").Bold().FontSize(8).FontColor("#FFFFFF");
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).AlignCenter().Text("Dent").Bold().FontSize(8).FontColor("#FFFFFF");
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).AlignCenter().Text("Cotation").Bold().FontSize(8).FontColor("#FFFFFF");
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).Text("Désignation de l'acte").Bold().FontSize(8).FontColor("#FFFFFF");
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).AlignCenter().Text("Qté").Bold().FontSize(8).FontColor("#FFFFFF");
                            h.Cell().Element(c => HeaderCell(c, meta.AccentHex)).AlignRight().Text("Honoraires (DH)").Bold().FontSize(8).FontColor("#FFFFFF");
                        });

                        // An empty acts list becomes one blank line with zero tariff, so the body
                        // has a row and its quantity and amount cells stay empty.
                        var rows = form.Acts.Count > 0 ? form.Acts : [new ClaimActLine { DateSoin = "", ToothFdi = "", KeyLetter = "", Coefficient = 0, Description = " ", Quantity = 1, UnitTariffMad = 0 }];
                        int zebraCounter = 0;
                        foreach (var a in rows)
                        {
                            // Post-increment makes the first row white and the second light grey.
                            string bg = (zebraCounter++ % 2 == 0) ? "#FFFFFF" : "#F8FAFC";

                            // Local function so each row's cells capture that row's background
                            // colour.
                            IContainer CellStyle(IContainer c) => c.Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(4);

                            table.Cell().Element(CellStyle).Text(a.DateSoin).FontSize(8.5f);
                            table.Cell().Element(CellStyle).AlignCenter().Text(a.ToothFdi).FontSize(8.5f).Bold();

                            // Cotation: key display when a coefficient is set, otherwise the act code
                            table.Cell().Element(CellStyle).AlignCenter().Text(a.Coefficient > 0 ? a.KeyDisplay : a.ActCode).FontSize(8.5f);

                            table.Cell().Element(CellStyle).Text(a.Description).FontSize(8.5f);
                            // Quantity and amount are blanked when the unit tariff is zero, as for
                            // the placeholder line.
                            table.Cell().Element(CellStyle).AlignCenter().Text(a.UnitTariffMad > 0 ? a.Quantity.ToString() : "").FontSize(8.5f);
                            // N2 uses the current culture's grouping and decimal separators.
                            table.Cell().Element(CellStyle).AlignRight().Text(a.UnitTariffMad > 0 ? $"{a.LineTotalMad:N2}" : "").FontSize(8.5f).SemiBold();
                        }

                        // Pads the body to 8 rows. The index continues from rows.Count, so
                        // striping carries on: with 3 acts, rows 3–7 are added and row 3 is grey.
                        // With 8 or more rows nothing is added.
                        for (int pad = rows.Count; pad < 8; pad++)
                        {
                            string bg = (pad % 2 == 0) ? "#FFFFFF" : "#F8FAFC";
                            // Six empty cells per row, one per column, keep the grid aligned; the
                            // 17-point height gives writing space.
                            for (int c2 = 0; c2 < 6; c2++)
                            {
                                table.Cell().Element(c => c
                                    .Background(bg)
                                    .BorderBottom(0.5f).BorderColor("#E2E8F0")
                                    .Height(17)).Text("");
                            }
                        }
                    });

                    col.Item().PaddingTop(8).Border(1.0f).BorderColor(meta.AccentHex).Background("#F8FAFC").Padding(8).Row(r =>
                    {
                        r.RelativeItem(3).Column(c =>
                        {
                            c.Item().Text("Arrêté la présente feuille à la somme de :").FontSize(8).FontColor("#475569");
                            // Amount in French words, as the formatter returns it.
                            c.Item().Text(FrenchAmountFormatter.ToDirhams(form.TotalMad)).Bold().FontSize(9).FontColor("#0F172A");
                            // The estimate is shown only on non-PEC forms with a positive total.
                            // The rate prints as a whole percent, e.g. 0.7 → "70%".
                            if (!isPec && form.TotalMad > 0m)
                            {
                                c.Item().PaddingTop(2).Text($"Estimation indicative de base ({meta.IndicativeRate * 100:0}%) : {form.IndicativeReimbursementMad:N2} DH (sous réserve du barème TNR de l'organisme)").FontSize(7.5f).Italic().FontColor("#64748B");
                            }
                        });
                        r.RelativeItem(1).AlignRight().AlignMiddle().Column(c =>
                        {
                            c.Item().AlignRight().Text("MONTANT TOTAL").Bold().FontSize(7.5f).FontColor("#475569");
                            c.Item().AlignRight().Text($"{form.TotalMad:N2} DH").Bold().FontSize(14).FontColor(meta.AccentHex);
                        });
                    });

                    // The observations box is drawn only when at least one of the two texts is
                    // present.
                    if (!string.IsNullOrWhiteSpace(form.ClinicalJustification) || !string.IsNullOrWhiteSpace(form.Remarks))
                    {
                        col.Item().PaddingTop(8).Border(0.7f).BorderColor("#CBD5E1").Padding(7).Column(c =>
                        {
                            c.Item().Text(isPec ? "4. JUSTIFICATION CLINIQUE / OBSERVATIONS MÉDICALES" : "OBSERVATIONS").Bold().FontSize(8).FontColor(meta.AccentHex);
                            if (!string.IsNullOrWhiteSpace(form.ClinicalJustification))
                                c.Item().PaddingTop(2).Text(form.ClinicalJustification).FontSize(8.5f);
                            if (!string.IsNullOrWhiteSpace(form.Remarks))
                                c.Item().PaddingTop(2).Text(form.Remarks).FontSize(8.5f).FontColor("#475569");
                        });
                    }

                    col.Item().PaddingTop(12).Row(r =>
                    {
                        // The height comes from the profile, clamped to 24–45 mm: 60 gives 45 and
                        // 10 gives 24.
                        r.RelativeItem(1).Height((float)Math.Clamp(profile.CachetHeightMm, 24d, 45d), Unit.Millimetre).Border(0.8f).BorderColor("#CBD5E1").Padding(6).Column(c =>
                        {
                            c.Item().AlignCenter().Text("SIGNATURE DE L'ASSURÉ(E)").Bold().FontSize(7.5f).FontColor("#475569");
                            c.Item().AlignCenter().Text("J'atteste l'exactitude des renseignements portés ci-dessus.").FontSize(6.8f).Italic().FontColor("#64748B");
                        });
                        r.ConstantItem(10);
                        // The engine draws the cachet box; only the note beneath it differs
                        // between PEC and other forms.
                        r.RelativeItem(1).Element(box =>
                            PdfPrintEngine.ComposeCachetSignatureBox(box, profile,
                                isPec ? "Valable 3 mois sous réserve d'accord de l'organisme." : "Document édité via SmileForm (Sans stockage patient)."));
                    });
                });

                page.Footer().AlignCenter().Text("FendaRio SmileForm • " + meta.OfficialTitle + " • Aucun dossier patient conservé (Conforme CNDP Loi 09-08)").FontSize(7).FontColor("#94A3B8");
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Prints only field values for feeding onto pre-printed sheets, with every position in
    /// millimetres from the sheet's top-left corner.
    /// </summary>
    private static byte[] GeneratePrePrintedOverlayPdf(DentalClaimForm form, ClinicProfile profile, PrinterCalibration cal, bool shouldWatermark)
    {
        // Printer calibration offsets
        float ox = (float)cal.OffsetXMm;
        // These offsets are added to every coordinate, shifting all text together to match the
        // printer's feed.
        float oy = (float)cal.OffsetYMm;

        // CNOPS / other sheet coordinates (millimetres from top-left A4)
        float assureY = form.Organism == OrganismType.Cnops ? 42f : 46f;
        // CNOPS sheets sit 4 mm higher than other organisms. In both cases the three blocks are 26
        // mm apart.
        float benefY = form.Organism == OrganismType.Cnops ? 68f : 72f;
        float pracY = form.Organism == OrganismType.Cnops ? 94f : 98f;
        float tableStartY = form.Organism == OrganismType.Cnops ? 128f : 132f;
        // Row n is placed at tableStartY + n×8.5 mm, e.g. CNOPS row 3 at 128 + 25.5 = 153.5 mm.
        float rowPitchMm = 8.5f;

        // Each value gets its own layer, positioned by left and top padding.
        void PlaceText(LayersDescriptor layers, float xMm, float yMm, string text, float fontSize = 9.5f, bool bold = false)
        {
            // Empty values are skipped, so no layer is added for them.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Clamping at 0 keeps negative calibration from producing negative padding; e.g. x 16
            // with offset −20 becomes 0.
            float finalX = Math.Max(0, xMm + ox);
            float finalY = Math.Max(0, yMm + oy);

            layers.Layer().PaddingLeft(finalX, Unit.Millimetre).PaddingTop(finalY, Unit.Millimetre).Text(t =>
            {
                var span = t.Span(text).FontSize(fontSize).FontColor("#000000");
                if (bold) span.Bold();
            });
        }

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                // No margin, so padding is measured from the paper edge itself, as the coordinates
                // expect.
                page.Margin(0);
                page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(9.5f));

                PdfPrintEngine.ApplyEvaluationWatermark(page, shouldWatermark);
                
                page.Content().Layers(layers =>
                {
                    // Page-sized white base under the stacked text layers.
                    layers.PrimaryLayer().Background(Colors.White);

                    // 1. Assuré Block
                    PlaceText(layers, 42, assureY, (form.AssureLastName + " " + form.AssureFirstName).Trim(), 9.5f, true);
                    // Second lines sit 7.5 mm below each block's first line, with the right-hand
                    // field at x = 145 mm.
                    PlaceText(layers, 42, assureY + 7.5f, form.AssureMatricule, 9.5f, true);
                    PlaceText(layers, 145, assureY + 7.5f, form.AssureCin);

                    // 2. Beneficiary Block
                    PlaceText(layers, 42, benefY, form.EffectiveBeneficiaryFullName, 9.5f, true);
                    PlaceText(layers, 42, benefY + 7.5f, form.BeneficiaryRelation, 9f);
                    PlaceText(layers, 145, benefY + 7.5f, form.BeneficiaryBirthDate, 9f);

                    // 3. Practitioner Block
                    PlaceText(layers, 42, pracY, profile.DisplayPractitioner, 9.5f, true);
                    PlaceText(layers, 145, pracY, profile.Inpe, 9.5f, true);
                    PlaceText(layers, 42, pracY + 7.5f, (profile.Address + " " + profile.City).Trim(), 8.5f);

                    // 4. Dental Acts rows spacing
                    int rowIdx = 0;
                    // Only the first 10 acts are placed. The last CNOPS row lands at 128 + 9×8.5 =
                    // 204.5 mm, above the totals at 224 mm.
                    foreach (var act in form.Acts.Take(10))
                    {
                        float rowY = tableStartY + (rowIdx * rowPitchMm);
                        PlaceText(layers, 16, rowY, act.DateSoin, 8.5f);
                        PlaceText(layers, 42, rowY, act.ToothFdi, 8.5f, true);
                        // Unlike the template, this always uses KeyDisplay, whatever the
                        // coefficient.
                        PlaceText(layers, 56, rowY, act.KeyDisplay, 8.5f);
                        // Descriptions are cut to 42 characters to fit the printed column.
                        PlaceText(layers, 74, rowY, act.Description.Length > 42 ? act.Description.Substring(0, 42) : act.Description, 8.5f);
                        // The amount is placed even when zero, printing "0.00 DH" in the current
                        // culture's format.
                        PlaceText(layers, 168, rowY, $"{act.LineTotalMad:N2} DH", 9f, true);
                        rowIdx++;
                    }

                    // 5. Totals block
                    PlaceText(layers, 162, 224, $"{form.TotalMad:N2} DH", 11f, true);
                    PlaceText(layers, 24, 232, FrenchAmountFormatter.ToDirhams(form.TotalMad), 8.5f, true);
                    // Place and date line uses the profile city and today's date.
                    PlaceText(layers, 28, 248, $"{profile.City}, le {DateTime.Now:dd/MM/yyyy}", 8.5f);
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Substitutes an em dash for null, empty or whitespace-only values in the blank template.
    /// </summary>
    private static string Fallback(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    /// <summary>
    /// Shared style for the acts table header cells; callers pass the organism's accent colour as
    /// the background.
    /// </summary>
    private static IContainer HeaderCell(IContainer c, string bg) =>
        c.Background(bg).PaddingVertical(5).PaddingHorizontal(4);
}
