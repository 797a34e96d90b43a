/*
 * A WPF view for filling in a dental claim form. It collects insured and beneficiary details,
 * builds a list of acts picked from a catalog or typed in, shows live totals, and turns the data
 * into a PDF for printing or saving. Edits stay in the grid-bound _acts collection and the
 * controls until SyncFormFromUi copies them into the shared _form model, just before a PDF is
 * generated. Printer X/Y offsets are read from text boxes, clamped, and stored in the clinic
 * profile under one "DEFAULT" key. ResetSession clears the patient data and wipes the temporary
 * files that printing produced.
 */
using System.Collections.Generic;
using FendaRio.Core.Catalogs;
using FendaRio.Core.Config;
using FendaRio.Core.Printing;
using FendaRio.Module.Forms.Models;
using FendaRio.Module.Forms.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FendaRio.Module.Forms.Views;

/// <summary>SmileForm : multi-organismes, multi-modes, calibrage, session en mémoire.</summary>
public partial class SmileFormView : UserControl
{
    private readonly Func<ClinicProfile> _profileProvider;
    private readonly System.Action<ClinicProfile> _profileSaver;
    private readonly Func<bool> _watermarkProvider;
    private readonly SessionPrivacyGuard _privacyGuard;
    private readonly System.Action? _onPrintCompleted;

    /// <summary>
    /// Claim model sent to the PDF service. Its Acts list is reassigned from _acts on every refresh
    /// and sync, so it never holds the live collection.
    /// </summary>
    private readonly DentalClaimForm _form = new();
    /// <summary>
    /// The acts grid binds to this collection. Adding or removing items updates the grid at once,
    /// but totals change only when RefreshTotals runs.
    /// </summary>
    private readonly ObservableCollection<ClaimActLine> _acts = new();

    public SmileFormView(
        Func<ClinicProfile> profileProvider,
        System.Action<ClinicProfile> profileSaver,
        Func<bool> watermarkProvider,
        SessionPrivacyGuard privacyGuard,
        System.Action? onPrintCompleted = null)
    {
        _profileProvider = profileProvider;
        _profileSaver = profileSaver;
        _watermarkProvider = watermarkProvider;
        _privacyGuard = privacyGuard;
        _onPrintCompleted = onPrintCompleted;
        // Named controls exist only after InitializeComponent, so the catalog, the calibration
        // boxes and the grid source are filled after this call.
        InitializeComponent();

        InitializeCatalogAndTeeth();
        LoadSavedCalibration();

        ActsGrid.ItemsSource = _acts;
        RefreshTotals();
    }

    private void InitializeCatalogAndTeeth()
    {
        ActCatalogCombo.ItemsSource = MoroccanDentalCatalog.Acts;
        ActCatalogCombo.DisplayMemberPath = "SearchDisplay";
        if (MoroccanDentalCatalog.Acts.Count > 0)
            ActCatalogCombo.SelectedIndex = 5;

        // Dentition adulte FDI
        var upper = MoroccanDentalCatalog.AdultFdiTeeth.Take(16);
        var lower = MoroccanDentalCatalog.AdultFdiTeeth.Skip(16);

        foreach (var fdi in upper)
            UpperTeethPanel.Children.Add(CreateToothButton(fdi));
        foreach (var fdi in lower)
            LowerTeethPanel.Children.Add(CreateToothButton(fdi));
    }

    private Button CreateToothButton(string fdi)
    {
        var btn = new Button
        {
            Content = fdi, Width = 28, Height = 22, Margin = new Thickness(1.5),
            FontSize = 10.5, Background = Brushes.White,
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The click only copies the tooth code into ToothBox. OnAddActClick reads that box and
        // then clears it.
        btn.Click += (_, _) => { ToothBox.Text = fdi; };
        return btn;
    }

    private void LoadSavedCalibration()
    {
        var profile = _profileProvider();
        var cal = profile.GetCalibration("DEFAULT");
        // Writing with the invariant "0.0" format gives a dot decimal, for example 2.5, which
        // ReadCalibrationFromUi parses back unchanged.
        CalOffsetXBox.Text = cal.OffsetXMm.ToString("0.0", CultureInfo.InvariantCulture);
        CalOffsetYBox.Text = cal.OffsetYMm.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private void OnOrganismChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers the handler firing before the combo field has been assigned during
        // control creation.
        if (OrganismCombo?.SelectedItem is not ComboBoxItem item) return;
        if (Enum.TryParse(item.Tag?.ToString(), out OrganismType org))
        {
            _form.Organism = org;
            RefreshTotals();
        }
    }

    private void OnBenefSameToggled(object sender, RoutedEventArgs e)
    {
        if (BenefFieldsPanel is null) return;
        bool same = BenefSameCheck.IsChecked == true;
        BenefFieldsPanel.IsEnabled = !same;
    }

    private void OnActSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ActCatalogCombo.SelectedItem is DentalActItem act)
            TariffBox.Text = act.DefaultTariffMad.ToString("0", CultureInfo.InvariantCulture);
    }

    private void OnAddActClick(object sender, RoutedEventArgs e)
    {
        // Commas become dots so that "350,5" parses as 350.5 under the invariant culture. Text
        // that cannot be parsed gives 0.
        decimal tariff = decimal.TryParse(TariffBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var t) ? t : 0m;
        if (ActCatalogCombo.SelectedItem is DentalActItem act)
        {
            // For a catalog act, a tariff of zero or less falls back to the act's default tariff.
            _acts.Add(new ClaimActLine
            {
                DateSoin = DateTime.Now.ToString("dd/MM/yyyy"),
                ToothFdi = ToothBox.Text.Trim(),
                ActCode = act.Code,
                KeyLetter = act.KeyLetter,
                Coefficient = act.Coefficient,
                Description = act.Label,
                Quantity = 1,
                UnitTariffMad = tariff > 0 ? tariff : act.DefaultTariffMad
            });
        }
        else
        {
            // If nothing is selected, the typed text becomes a manual act. Its tariff is used as
            // entered, even 0, with code "MAN", key "SC" and coefficient 1.
            string text = ActCatalogCombo.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Sélectionnez ou saisissez un acte dentaire.", "SmileForm",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _acts.Add(new ClaimActLine
            {
                DateSoin = DateTime.Now.ToString("dd/MM/yyyy"),
                ToothFdi = ToothBox.Text.Trim(),
                ActCode = "MAN",
                KeyLetter = "SC",
                Coefficient = 1,
                Description = text,
                Quantity = 1,
                UnitTariffMad = tariff
            });
        }

        // Clearing the tooth keeps the next act from inheriting this act's tooth.
        ToothBox.Text = "";
        RefreshTotals();
    }

    private void OnRemoveActClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ClaimActLine line)
        {
            _acts.Remove(line);
            RefreshTotals();
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value is written to the bound line. Deferring
    /// RefreshTotals through the dispatcher lets the totals see the new value.
    /// </summary>
    private void OnActCellEdited(object? sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(RefreshTotals);

    private void SyncFormFromUi()
    {
        // Organism and print mode are overwritten only when the selected item's Tag parses into
        // the enum. Otherwise the previous values stay.
        if (OrganismCombo.SelectedItem is ComboBoxItem orgItem &&
            Enum.TryParse(orgItem.Tag?.ToString(), out OrganismType org))
            _form.Organism = org;

        if (PrintModeCombo.SelectedItem is ComboBoxItem pmItem &&
            Enum.TryParse(pmItem.Tag?.ToString(), out ClaimPrintMode pm))
            _form.PrintMode = pm;

        _form.AssureLastName = AssureLastBox.Text.Trim();
        _form.AssureFirstName = AssureFirstBox.Text.Trim();
        _form.AssureMatricule = AssureMatriculeBox.Text.Trim();
        _form.AssureCin = AssureCinBox.Text.Trim();
        _form.AssureEmployerOrPolice = AssureEmployerBox.Text.Trim();
        // An empty combo still gives an empty string. The default text applies only when Text is
        // null.
        _form.NatureSoin = NatureCombo.Text?.Trim() ?? "Soins dentaires";
        _form.BeneficiaryIsInsured = BenefSameCheck.IsChecked == true;
        _form.BeneficiaryLastName = BenefLastBox.Text.Trim();
        _form.BeneficiaryFirstName = BenefFirstBox.Text.Trim();
        _form.BeneficiaryBirthDate = BenefDobBox.Text.Trim();
        // When the beneficiary is the insured person, the relation is fixed text and the relation
        // combo is ignored. The beneficiary name boxes are still copied as they are.
        _form.BeneficiaryRelation = _form.BeneficiaryIsInsured
            ? "Assuré lui-même"
            : (BenefRelationCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Ayant droit";
        _form.ClinicalJustification = JustificationBox.Text.Trim();
        _form.Acts = _acts.ToList();
    }

    private PrinterCalibration ReadCalibrationFromUi()
    {
        // Parsing works as in OnAddActClick, then each offset is clamped to ±25 mm. For example,
        // "30" becomes 25 and "-3,5" becomes -3.5.
        double ox = double.TryParse(CalOffsetXBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
        double oy = double.TryParse(CalOffsetYBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var y) ? y : 0;
        return new PrinterCalibration
        {
            OffsetXMm = Math.Clamp(ox, -25, 25),
            OffsetYMm = Math.Clamp(oy, -25, 25),
        };
    }

    private void RefreshTotals()
    {
        // Handlers that call RefreshTotals can run before the named controls exist, so the method
        // does nothing until TotalMadText is set.
        if (TotalMadText is null) return;
        // Acts must be copied into _form first, because the total and the reimbursement are then
        // read from _form. For example, a rate of 0.8 shows as 80%.
        _form.Acts = _acts.ToList();
        decimal total = _form.TotalMad;
        TotalMadText.Text = $"{total:N2} DH";
        AmountWordsText.Text = FrenchAmountFormatter.ToDirhams(total);
        var org = OrganismCatalog.All[_form.Organism];
        ReimbursementText.Text = $"Estimation indicative {org.ShortName} ({org.IndicativeRate * 100:0}%) : {_form.IndicativeReimbursementMad:N2} DH";
    }

    private void OnPrintPreviewClick(object sender, RoutedEventArgs e)
    {
        SyncFormFromUi();
        // Preview uses the offsets currently typed in the boxes, even if they were never saved.
        var cal = ReadCalibrationFromUi();
        var pdf = ClaimFormPdfService.GeneratePdf(_form, _profileProvider(), cal, _watermarkProvider());

        // The PDF is opened as an ephemeral file handed to the privacy guard, so ResetSession can
        // delete it later.
        PdfPrintEngine.OpenEphemeralPdfForPrint(pdf, _privacyGuard,
            $"smileform_{_form.Organism.ToString().ToLowerInvariant()}");

        _onPrintCompleted?.Invoke();
    }

    private void OnSavePdfClick(object sender, RoutedEventArgs e)
    {
        SyncFormFromUi();
        var cal = ReadCalibrationFromUi();
        var pdf = ClaimFormPdfService.GeneratePdf(_form, _profileProvider(), cal, _watermarkProvider());
        // The suggested name is the organism's enum name plus the local date and time down to the
        // minute.
        string suggested = $"{_form.Organism}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";

        var path = PdfPrintEngine.SavePdfDialog(pdf, suggested);
        // The completion callback runs only when the dialog returns a non-null path.
        if (path != null) _onPrintCompleted?.Invoke();
    }

    private void OnSaveCalibrationClick(object sender, RoutedEventArgs e)
    {
        var profile = _profileProvider();
        var cal = ReadCalibrationFromUi();
        // Uses the same "DEFAULT" key that LoadSavedCalibration reads, so the next view created
        // starts with these offsets.
        profile.SetCalibration("DEFAULT", cal);
        _profileSaver(profile);

        // The format shows a sign for non-zero values. For example, 1.5 becomes "+1.5", -2 becomes
        // "-2.0" and 0 becomes "0.0".
        MessageBox.Show(
            $"Calibrage sauvegardé : ΔX = {cal.OffsetXMm:+0.0;-0.0;0.0} mm, ΔY = {cal.OffsetYMm:+0.0;-0.0;0.0} mm.",
            "SmileForm — Calibrage", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnPrintCalibrationClick(object sender, RoutedEventArgs e)
    {
        // The test sheet also uses the unsaved box values, so offsets can be tried before they are
        // saved.
        var cal = ReadCalibrationFromUi();
        var pdf = PdfPrintEngine.GenerateCalibrationSheetPdf("Imprimante du cabinet", cal);
        PdfPrintEngine.OpenEphemeralPdfForPrint(pdf, _privacyGuard, "smileform_calibration");
    }

    /// <summary>
    /// Organism, print mode, nature, relation selection and the calibration boxes are left as they
    /// are. Only patient fields, acts and temporary files are cleared.
    /// </summary>
    public void ResetSession()
    {
        _form.ResetPatientSession();
        _acts.Clear();
        AssureLastBox.Text = "";
        AssureFirstBox.Text = "";
        AssureMatriculeBox.Text = "";
        AssureCinBox.Text = "";
        AssureEmployerBox.Text = "";
        BenefSameCheck.IsChecked = true;
        BenefLastBox.Text = "";
        BenefFirstBox.Text = "";
        BenefDobBox.Text = "";
        JustificationBox.Text = "";
        ToothBox.Text = "";
        _privacyGuard.WipeAllEphemeralFiles();
        // Runs after _acts is cleared, so the totals and the reimbursement estimate fall back to
        // zero values.
        RefreshTotals();
    }

    private void OnResetClick(object sender, RoutedEventArgs e) => ResetSession();
}
