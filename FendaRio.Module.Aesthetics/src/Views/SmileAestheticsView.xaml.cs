using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FendaRio.Core.Config;
using FendaRio.Core.Printing;
using FendaRio.Module.Aesthetics.Models;
using FendaRio.Module.Aesthetics.Services;

namespace FendaRio.Module.Aesthetics.Views
{
    public partial class SmileAestheticsView : UserControl
    {
        private readonly Func<ClinicProfile> _profileProvider;
        private readonly Func<bool> _watermarkProvider;
        private readonly SessionPrivacyGuard _privacyGuard;
        private readonly Action? _onPrintCompleted;

        public SmileAestheticsView(Func<ClinicProfile> profileProvider, Func<bool> watermarkProvider, SessionPrivacyGuard privacyGuard, Action? onPrintCompleted = null)
        {
            _profileProvider = profileProvider;
            _watermarkProvider = watermarkProvider;
            _privacyGuard = privacyGuard;
            _onPrintCompleted = onPrintCompleted;

            InitializeComponent();
            RefreshMetrics();
        }

        private void OnWidthChanged(object? sender, TextChangedEventArgs e) => RefreshMetrics();

        /// <summary>
        /// Returns null when the text doesn't parse. The comma is swapped for a dot first, so "8,5"
        /// and "8.5" both read as 8.5; zero and negatives are left to the calculator.
        /// </summary>
        private static double? ParseWidthMm(TextBox? box) => double.TryParse(box?.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : null;

        private SmileAestheticsReport RefreshMetrics()
        {
            var report = GoldenProportionCalculator.Compute(ParseWidthMm(CentralWidthBox), ParseWidthMm(LateralWidthBox), ParseWidthMm(CanineWidthBox));
            // TextChanged can run this before the results controls are created; the report is
            // still computed and returned.
            if (MetricsGrid != null) { MetricsGrid.ItemsSource = report.AllMetrics; SummaryText.Text = report.Summary; }
            return report;
        }

        private byte[] BuildReportPdf()
        {
            // Recomputes so the PDF reflects the widths as currently typed.
            var r = RefreshMetrics();
            return SmileAestheticsReportPdfService.GenerateReportPdf(PatientNameBox.Text.Trim(), ClinicalNotesBox.Text.Trim(), r, _profileProvider(), _watermarkProvider());
        }

        private void OnPrintPdfClick(object? sender, RoutedEventArgs e) { PdfPrintEngine.OpenEphemeralPdfForPrint(BuildReportPdf(), _privacyGuard, "smileaesthetics_rapport"); _onPrintCompleted?.Invoke(); }
        /// <summary>
        /// Listeners are notified only when the save dialog returned a path.
        /// </summary>
        private void OnSavePdfClick(object? sender, RoutedEventArgs e) { if (PdfPrintEngine.SavePdfDialog(BuildReportPdf(), $"SmileAesthetics_{DateTime.Now:yyyyMMdd_HHmm}.pdf") != null) _onPrintCompleted?.Invoke(); }

        public void ResetSession()
        {
            PatientNameBox.Text = ""; CentralWidthBox.Text = ""; LateralWidthBox.Text = ""; CanineWidthBox.Text = ""; ClinicalNotesBox.Text = "";
            // Deletes temporary files created for printing in this session, then refreshes the
            // ratios with no widths.
            _privacyGuard.WipeAllEphemeralFiles(); RefreshMetrics();
        }
        private void OnResetClick(object? sender, RoutedEventArgs e) => ResetSession();
    }
}
