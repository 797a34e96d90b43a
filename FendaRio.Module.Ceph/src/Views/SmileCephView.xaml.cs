/*
 * Runs a cephalometric tracing workspace for one lateral X-ray: the image is kept as raw bytes,
 * shown scaled to fit a canvas, and annotated with landmarks that are placed by click, dragged, or
 * filled in by a local ONNX engine. Landmark coordinates are always stored in image pixels and
 * mapped to canvas coordinates through the fitted rectangle from GetRenderedImageRect. The shared
 * state is the current image bytes, its pixel size and the landmark list, and every handler that
 * changes them then calls RedrawTracingOverlay and RefreshMetrics. A two-click ruler sets the
 * px/mm scale that feeds the metrics. The same state is exported as a PDF report or as a JSON
 * .ceph file, which can be reopened later.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FendaRio.Core.Config; 
using FendaRio.Core.Printing;
using FendaRio.Module.Ceph.Models;
using FendaRio.Module.Ceph.Services;

namespace FendaRio.Module.Ceph.Views
{
    public partial class SmileCephView : UserControl
    {
        /// <summary>
        /// Owned by this view and disposed when the control unloads, so detection is not expected
        /// to run after that.
        /// </summary>
        private readonly CephOnnxEngine _onnx = new CephOnnxEngine();
        /// <summary>
        /// Both providers are invoked each time a PDF is built, so the report uses the clinic
        /// profile and watermark flag as they are at that moment.
        /// </summary>
        private readonly Func<ClinicProfile> _profileProvider;
        private readonly Func<bool> _watermarkProvider;          
        /// <summary>
        /// Passed to the print engine for temporary PDF files, and asked to wipe them when the
        /// session is reset.
        /// </summary>
        private readonly SessionPrivacyGuard _privacyGuard;
        private readonly Action? _onPrintCompleted;

        /// <summary>
        /// Null means no image is loaded, and several handlers return early on that. The array
        /// reference also serves as an identity check, so a late AI result can be matched to the
        /// image it came from.
        /// </summary>
        private byte[]? _currentImageBytes;
        /// <summary>
        /// Pixel size of the decoded image; it defines the coordinate space of every landmark and
        /// the bounds used when clamping.
        /// </summary>
        private int _imgWidth;
        private int _imgHeight;
        /// <summary>
        /// Only landmarks with Placed set are drawn, hit-tested or connected by lines; ids are
        /// matched case-insensitively throughout.
        /// </summary>
        private readonly List<CephLandmark> _landmarks = new();
        /// <summary>
        /// Set on mouse down over a landmark and cleared on mouse up; while set, mouse moves
        /// reposition it.
        /// </summary>
        private CephLandmark? _draggingLandmark;

        // --- ÉTAT POUR LA RÈGLE DE CALIBRATION INTÉGRÉE ---
        private bool _isRulerMode = false;
        /// <summary>
        /// First ruler click, in image pixels; null while the first point is still awaited.
        /// </summary>
        private Point? _rulerStartImg = null;

        /// <summary>
        /// Named controls exist only after InitializeComponent, so the assignments below must
        /// follow it.
        /// </summary>
        public SmileCephView(Func<ClinicProfile> profileProvider, Func<bool> watermarkProvider, SessionPrivacyGuard privacyGuard, Action? onPrintCompleted = null)
        {
            _profileProvider = profileProvider;
            _watermarkProvider = watermarkProvider;
            _privacyGuard = privacyGuard;
            _onPrintCompleted = onPrintCompleted;

            InitializeComponent();
            ExamDateBox.Text = DateTime.Now.ToString("dd/MM/yyyy");

            ManualLandmarkCombo.ItemsSource = CephLandmarkCatalog.Standard;
            ManualLandmarkCombo.DisplayMemberPath = "FrenchName";
            ManualLandmarkCombo.SelectedIndex = 0;

            // The banner reports whether the engine found its model; without one, landmarks can
            // only be placed by hand.
            AiStatusBanner.Text = _onnx.IsModelAvailable ? "Modèle ONNX local hors-ligne prêt (convnext_atto 512px) • Zéro cloud, zéro base de données" : "Modèle ONNX non détecté dans Models/ — Placement manuel des repères actif";
            // Fills the metrics panel from the still-empty landmark list.
            RefreshMetrics();

            this.Unloaded += (_, _) => { _onnx.Dispose(); };
        }

        private void OnImportXrayClick(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Importer une téléradiographie de profil (en mémoire)", Filter = "Images radiologiques|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
            if (dlg.ShowDialog() != true) return;
            // If decoding throws, the handler returns before clearing anything, and the previous
            // image and landmarks stay as they were.
            try { LoadImageBytesIntoMemory(File.ReadAllBytes(dlg.FileName)); }
            catch (Exception ex) { MessageBox.Show("Impossible d'ouvrir cette image : " + ex.Message, "SmileCeph AI", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Existing landmarks refer to the previous image's pixel space, so they are discarded
            // once a new image has loaded.
            _landmarks.Clear();
            RedrawTracingOverlay();
            RefreshMetrics();
        }

        private void LoadImageBytesIntoMemory(byte[] bytes)
        {
            // OnLoad decodes everything during EndInit so the stream isn't needed later, and
            // Freeze makes the bitmap usable outside the UI thread. The bytes become the current
            // image only once they have decoded.
            var bi = new BitmapImage(); bi.BeginInit(); bi.StreamSource = new MemoryStream(bytes); bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit(); bi.Freeze();
            _currentImageBytes = bytes;
            // These dimensions drive GetRenderedImageRect and both coordinate conversions, so they
            // must change together with the image source.
            _imgWidth = bi.PixelWidth; _imgHeight = bi.PixelHeight;
            XrayImage.Source = bi; XrayImage.Visibility = Visibility.Visible; EmptyXrayHint.Visibility = Visibility.Collapsed;
            CoordStatusText.Text = $"Cliché chargé ({_imgWidth} × {_imgHeight} px) — cliquez « ✦ Détection IA »";
        }

        private async void OnDetectAiClick(object? sender, RoutedEventArgs e)
        {
            if (_currentImageBytes == null) { MessageBox.Show("Importez d'abord une téléradiographie de profil.", "SmileCeph AI", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The button stays disabled until the finally block, so only one detection runs at a
            // time from this button.
            DetectAiBtn.IsEnabled = false; DetectAiBtn.Content = "Analyse IA..."; CoordStatusText.Text = "Exécution ONNX locale en cours...";
            try
            {
                // Captures the current array so the background task keeps working on the image it
                // started with, even if a new image is loaded meanwhile; its result is then dropped.
                var imgCopy = _currentImageBytes;
                // Inference runs on a thread-pool thread; the await resumes on the UI thread,
                // where the control updates below have to happen.
                var result = await Task.Run(() => _onnx.DetectFromImageBytes(imgCopy, 0.25));
                if (!ReferenceEquals(imgCopy, _currentImageBytes)) return;
                if (!result.Success) { MessageBox.Show(result.Message, "SmileCeph AI", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // A successful detection replaces every landmark, including any placed by hand.
                _landmarks.Clear(); _landmarks.AddRange(result.Landmarks);
                AiStatusBanner.Text = result.Provider + " • " + result.Message;
                CoordStatusText.Text = $"IA terminée en {result.ElapsedMs} ms — glissez tout repère pour affiner";
                RedrawTracingOverlay(); RefreshMetrics();
            }
            finally { DetectAiBtn.IsEnabled = true; DetectAiBtn.Content = "✦ Détection IA"; }
        }

        /// <summary>
        /// Rotates by decoding with Rotate90 and re-encoding to PNG, so the stored bytes match what
        /// is shown. For example, a 2000×1500 image becomes 1500×2000. Landmarks are cleared
        /// because their coordinates no longer fit the rotated image.
        /// </summary>
        private void OnRotateClick(object? sender, RoutedEventArgs e)
        {
            if (_currentImageBytes == null) return;
            var bi = new BitmapImage(); bi.BeginInit(); bi.StreamSource = new MemoryStream(_currentImageBytes); bi.CacheOption = BitmapCacheOption.OnLoad; bi.Rotation = Rotation.Rotate90; bi.EndInit(); bi.Freeze();
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bi));
            using var ms = new MemoryStream(); encoder.Save(ms);
            LoadImageBytesIntoMemory(ms.ToArray());
            _landmarks.Clear(); RedrawTracingOverlay(); RefreshMetrics();
        }

        /// <summary>
        /// Arms the two-click calibration; the next two clicks inside the image go to the ruler
        /// instead of landmark placement.
        /// </summary>
        private void OnStartRulerClick(object? sender, RoutedEventArgs e)
        {
            if (_currentImageBytes == null) return;
            _isRulerMode = true;
            _rulerStartImg = null;
            CoordStatusText.Text = "Mode Calibration : cliquez 2 points distants de 10 mm sur la règle de la radio.";
        }

        /// <summary>
        /// Computes where a uniformly scaled, centred image sits on the canvas. Example: a canvas
        /// of 800×600 and an image of 2000×1000 give scale min(0.4, 0.6) = 0.4, a 800×400 drawn
        /// size and a rect of (0, 100, 800, 400). The result is empty before layout or when no
        /// image is loaded, and callers skip drawing and hit-testing in that case.
        /// </summary>
        private Rect GetRenderedImageRect()
        {
            double cw = TracingCanvas.ActualWidth, ch = TracingCanvas.ActualHeight;
            if (cw <= 0 || ch <= 0 || _imgWidth <= 0 || _imgHeight <= 0) return Rect.Empty;
            double scale = Math.Min(cw / _imgWidth, ch / _imgHeight);
            double dw = _imgWidth * scale, dh = _imgHeight * scale;
            return new Rect((cw - dw) / 2.0, (ch - dh) / 2.0, dw, dh);
        }

        /// <summary>
        /// Linear map from image pixels into the fitted rect; with the rect above, image point
        /// (1000, 500) maps to canvas (400, 300).
        /// </summary>
        private Point ImageToCanvas(double ix, double iy, Rect rect) => new Point(rect.Left + (ix / _imgWidth) * rect.Width, rect.Top + (iy / _imgHeight) * rect.Height);
        /// <summary>
        /// Inverse of ImageToCanvas, clamped to [0, size−1] so a drag past the image edge keeps the
        /// landmark on the image.
        /// </summary>
        private Point CanvasToImage(Point cp, Rect rect) => new Point(Math.Clamp((cp.X - rect.Left) / rect.Width * _imgWidth, 0, _imgWidth - 1), Math.Clamp((cp.Y - rect.Top) / rect.Height * _imgHeight, 0, _imgHeight - 1));

        private void OnCanvasMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Rect rect = GetRenderedImageRect();
            if (rect.IsEmpty) return;
            Point canvasP = e.GetPosition(TracingCanvas);
            // Clicks in the letterbox margins are ignored in every mode.
            if (!rect.Contains(canvasP)) return;
            Point imgP = CanvasToImage(canvasP, rect);

            // Ruler mode takes priority over dragging and placement, and always returns before
            // them.
            if (_isRulerMode)
            {
                if (_rulerStartImg == null)
                {
                    _rulerStartImg = imgP;
                    CoordStatusText.Text = "Cliquez le 2e point (distance 10 mm)...";
                }
                else
                {
                    // The distance is measured in image pixels, so the scale does not depend on
                    // the current window size. Two clicks 42 px apart give 4.20 px/mm.
                    double distPx = Math.Sqrt(Math.Pow(imgP.X - _rulerStartImg.Value.X, 2) + Math.Pow(imgP.Y - _rulerStartImg.Value.Y, 2));
                    // Points 5 px apart or closer leave the scale unchanged, but ruler mode still
                    // ends below.
                    if (distPx > 5)
                    {
                        double pxPerMm = Math.Round(distPx / 10.0, 2);
                        // Written with a dot in invariant culture, so CurrentScalePxPerMm parses
                        // it back whatever the system locale.
                        ScaleBox.Text = pxPerMm.ToString("0.00", CultureInfo.InvariantCulture);
                        CoordStatusText.Text = $"Calibration 10 mm appliquée : {pxPerMm:0.00} px/mm";
                    }
                    _isRulerMode = false;
                    _rulerStartImg = null;
                    RefreshMetrics();
                }
                return;
            }

            // Hit-testing is done in canvas units with an 11-unit radius, so the grab tolerance
            // stays the same whatever the image resolution. The first placed landmark in list
            // order within range wins.
            foreach (var l in _landmarks.Where(l => l.Placed))
            {
                Point lp = ImageToCanvas(l.X, l.Y, rect);
                double ddx = lp.X - canvasP.X, ddy = lp.Y - canvasP.Y;
                if (Math.Sqrt(ddx * ddx + ddy * ddy) <= 11)
                {
                    _draggingLandmark = l;
                    // Capturing the mouse keeps move and up events arriving here even when the
                    // pointer leaves the canvas mid-drag.
                    TracingCanvas.CaptureMouse();
                    CoordStatusText.Text = $"Déplacement de {l.Id} ({l.Name})...";
                    return;
                }
            }

            // A click that hits no landmark places the landmark selected in the combo. An existing
            // entry with the same id is moved instead of duplicated, and confidence 1.0 marks the
            // position as set by hand.
            if (ManualLandmarkCombo.SelectedItem is CephLandmarkDef def)
            {
                var existing = _landmarks.FirstOrDefault(l => l.Id.Equals(def.Id, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { existing.X = Math.Round(imgP.X, 1); existing.Y = Math.Round(imgP.Y, 1); existing.Placed = true; existing.Confidence = 1.0; }
                else _landmarks.Add(new CephLandmark { Id = def.Id, Name = def.FrenchName, X = Math.Round(imgP.X, 1), Y = Math.Round(imgP.Y, 1), Placed = true, Confidence = 1.0 });
                // Advances to the next catalog entry so consecutive clicks trace landmarks in
                // catalog order, stopping at the last entry.
                if (ManualLandmarkCombo.SelectedIndex < CephLandmarkCatalog.Standard.Count - 1) ManualLandmarkCombo.SelectedIndex++;
                RedrawTracingOverlay(); RefreshMetrics();
            }
        }

        private void OnCanvasMouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_draggingLandmark == null) return;
            Rect rect = GetRenderedImageRect();
            if (rect.IsEmpty) return;
            Point imgP = CanvasToImage(e.GetPosition(TracingCanvas), rect);
            // Rounded to 0.1 px, like manual placement.
            _draggingLandmark.X = Math.Round(imgP.X, 1);
            _draggingLandmark.Y = Math.Round(imgP.Y, 1);
            RedrawTracingOverlay(); RefreshMetrics();
        }

        private void OnCanvasMouseUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_draggingLandmark != null)
            {
                CoordStatusText.Text = $"Repère {_draggingLandmark.Id} ajusté ({_draggingLandmark.X:0}, {_draggingLandmark.Y:0})";
                _draggingLandmark = null;
                // Releases the capture taken in OnCanvasMouseDown.
                TracingCanvas.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// The fitted rect depends on the canvas size, so every overlay element must be
        /// repositioned after a resize.
        /// </summary>
        private void OnViewportSizeChanged(object? sender, SizeChangedEventArgs e) => RedrawTracingOverlay();
        private void OnOverlayToggle(object? sender, RoutedEventArgs e) => RedrawTracingOverlay();
        private void OnScaleChanged(object? sender, TextChangedEventArgs e) => RefreshMetrics();

        private void RedrawTracingOverlay()
        {
            // Handlers can call this before the named controls exist, for instance during XAML
            // initialisation.
            if (TracingCanvas == null) return;

            // The overlay is rebuilt from scratch on every call rather than updated in place.
            TracingCanvas.Children.Clear();
            Rect rect = GetRenderedImageRect();
            if (rect.IsEmpty) return;

            var byId = _landmarks.Where(l => l.Placed).ToDictionary(l => l.Id, l => l, StringComparer.OrdinalIgnoreCase);

            // Planes are added before the points, and since later children draw on top, landmark
            // dots stay above the lines.
            if (ShowPlanesCheck?.IsChecked == true)
            {
                // Each segment is drawn only when both of its endpoint ids are placed.
                DrawLine("S", "N", "#38BDF8", 1.8); DrawLine("N", "A", "#F59E0B", 1.5); DrawLine("N", "B", "#10B981", 1.5); DrawLine("Po", "Or", "#EAB308", 1.5, true); DrawLine("Go", "Me", "#22C55E", 1.8);
                DrawLine("U1A", "U1T", "#F43F5E", 2.0); DrawLine("L1A", "L1T", "#FB7185", 2.0); DrawLine("Prn", "Pos", "#A78BFA", 1.3, true);
            }

            bool showNames = ShowLabelsCheck?.IsChecked == true;
            foreach (var l in _landmarks.Where(l => l.Placed))
            {
                Point cp = ImageToCanvas(l.X, l.Y, rect);

                // Ids missing from the catalog fall back to a default colour.
                string color = CephLandmarkCatalog.ById.TryGetValue(l.Id, out var def) ? def.ColorHex : "#38BDF8";

                var ellipse = new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), Stroke = Brushes.White, StrokeThickness = 1.4, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = $"{l.Id} — {l.Name} ({l.ConfidenceDisplay})" };
                // Offset by half of the 9-unit size so the ellipse is centred on the point.
                Canvas.SetLeft(ellipse, cp.X - 4.5); Canvas.SetTop(ellipse, cp.Y - 4.5);
                TracingCanvas.Children.Add(ellipse);

                if (showNames)
                {
                    var tb = new TextBlock { Text = l.Id, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(170, 15, 23, 42)), FontSize = 10, FontWeight = FontWeights.Bold, Padding = new Thickness(3, 0, 3, 0) };
                    Canvas.SetLeft(tb, cp.X + 6); Canvas.SetTop(tb, cp.Y - 8);
                    TracingCanvas.Children.Add(tb);
                }
            }

            // Local function that uses the byId lookup and rect of the enclosing call.
            void DrawLine(string a, string b, string colorHex, double thickness = 1.6, bool dashed = false)
            {
                if (byId.TryGetValue(a, out var p1) && byId.TryGetValue(b, out var p2))
                {
                    Point c1 = ImageToCanvas(p1.X, p1.Y, rect), c2 = ImageToCanvas(p2.X, p2.Y, rect);
                    var line = new Line { X1 = c1.X, Y1 = c1.Y, X2 = c2.X, Y2 = c2.Y, Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)), StrokeThickness = thickness };
                    if (dashed) line.StrokeDashArray = new DoubleCollection(new double[] { 5, 3 });
                    TracingCanvas.Children.Add(line);
                }
            }
        }

        /// <summary>
        /// Commas become dots before the invariant parse, so "4,2" reads as 4.2. Unparseable text,
        /// a missing box, or values of 0.2 or less fall back to 3.5; for example, "0.1" yields 3.5.
        /// </summary>
        private double CurrentScalePxPerMm => double.TryParse(ScaleBox?.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) && v > 0.2 ? v : 3.5;

        /// <summary>
        /// Recomputes every metric from the full landmark list and current scale. The report is
        /// also returned for PDF building, and the grid check covers calls made before the controls
        /// exist.
        /// </summary>
        private CephAnalysisReport RefreshMetrics()
        {
            var report = SteinerTweedCalculator.Compute(_landmarks, CurrentScalePxPerMm);
            if (MetricsGrid != null) { MetricsGrid.ItemsSource = report.AllMetrics; ClassTitleText.Text = report.SkeletalClass; SummaryText.Text = report.Summary; }
            return report;
        }

        private byte[]? CaptureAnnotatedTracingPng()
        {
            if (_currentImageBytes == null) return null;
            try
            {
                // Renders ExportableXrayRoot at 96 dpi at its on-screen size, so the PNG's
                // resolution follows the layout rather than the X-ray's pixels. The minimum of 1
                // avoids a zero-sized bitmap before layout.
                int w = (int)Math.Max(1, ExportableXrayRoot.ActualWidth), h = (int)Math.Max(1, ExportableXrayRoot.ActualHeight);
                var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(ExportableXrayRoot);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rtb));
                using var ms = new MemoryStream(); encoder.Save(ms); return ms.ToArray();
            }
            catch { return null; }
        }

        private byte[] BuildReportPdf()
        {
            // Metrics are recomputed right before building, so the PDF reflects the landmarks as
            // they are now; sex falls back to "F" when nothing is selected.
            var r = RefreshMetrics();
            return CephReportPdfService.GenerateGenericReportPdf(PatientNameBox.Text.Trim(), PatientAgeBox.Text.Trim(), (PatientSexCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "F", ExamDateBox.Text.Trim(), CurrentScalePxPerMm, ClinicalNotesBox.Text.Trim(), r, _profileProvider(), CaptureAnnotatedTracingPng(), _watermarkProvider());
        }

        private void OnPrintPdfClick(object? sender, RoutedEventArgs e) { PdfPrintEngine.OpenEphemeralPdfForPrint(BuildReportPdf(), _privacyGuard, "smileceph_rapport"); _onPrintCompleted?.Invoke(); }
        /// <summary>
        /// The completion callback fires only when the save dialog returns a path.
        /// </summary>
        private void OnSavePdfClick(object? sender, RoutedEventArgs e) { if (PdfPrintEngine.SavePdfDialog(BuildReportPdf(), $"SmileCeph_{DateTime.Now:yyyyMMdd_HHmm}.pdf") != null) _onPrintCompleted?.Invoke(); }

        private void OnSavePortableClick(object? sender, RoutedEventArgs e)
        {
            if (_currentImageBytes == null) { MessageBox.Show("Importez une radio avant d'enregistrer un fichier portable .ceph."); return; }
            var dlg = new SaveFileDialog { Title = "Enregistrer le dossier portable (.ceph — sans base de données)", Filter = "Fichier Céphalométrie FendaRio (*.ceph)|*.ceph", FileName = $"Trace_{DateTime.Now:yyyyMMdd_HHmm}.ceph" };
            if (dlg.ShowDialog() != true) return;
            // Stores the image itself as Base64 and every landmark in the list, placed or not, so
            // the .ceph file is self-contained.
            var payload = new PortableCephFile { PatientFullName = PatientNameBox.Text.Trim(), PatientAge = PatientAgeBox.Text.Trim(), PatientSex = (PatientSexCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "F", ExamDate = ExamDateBox.Text.Trim(), ScalePxPerMm = CurrentScalePxPerMm, ClinicalNotes = ClinicalNotesBox.Text.Trim(), ImageBase64 = Convert.ToBase64String(_currentImageBytes), Landmarks = _landmarks };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            CoordStatusText.Text = "Fichier portable enregistré : " + System.IO.Path.GetFileName(dlg.FileName);
        }

        private void OnOpenPortableClick(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Ouvrir un fichier portable (.ceph)", Filter = "Fichier Céphalométrie FendaRio (*.ceph)|*.ceph" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // A file whose JSON yields a null payload is ignored silently; other parse or
                // decode errors fall to the catch below.
                var payload = JsonSerializer.Deserialize<PortableCephFile>(File.ReadAllText(dlg.FileName));
                if (payload == null) return;
                // Only "M" selects index 1; any other stored value selects index 0.
                PatientNameBox.Text = payload.PatientFullName; PatientAgeBox.Text = payload.PatientAge; PatientSexCombo.SelectedIndex = payload.PatientSex == "M" ? 1 : 0; ExamDateBox.Text = payload.ExamDate; ScaleBox.Text = payload.ScalePxPerMm.ToString("0.00", CultureInfo.InvariantCulture); ClinicalNotesBox.Text = payload.ClinicalNotes;
                // The image is decoded before the landmarks are loaded, so the dimensions are set
                // when the overlay is drawn.
                if (!string.IsNullOrWhiteSpace(payload.ImageBase64)) LoadImageBytesIntoMemory(Convert.FromBase64String(payload.ImageBase64));
                _landmarks.Clear(); _landmarks.AddRange(payload.Landmarks);
                RedrawTracingOverlay(); RefreshMetrics();
            }
            catch (Exception ex) { MessageBox.Show("Impossible d'ouvrir ce fichier .ceph : " + ex.Message, "SmileCeph AI", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Clears the image, landmarks and patient fields, then asks the privacy guard to delete
        /// its temporary files; the final RefreshMetrics empties the metrics display.
        /// </summary>
        public void ResetSession()
        {
            _currentImageBytes = null; _landmarks.Clear(); XrayImage.Source = null; XrayImage.Visibility = Visibility.Collapsed; EmptyXrayHint.Visibility = Visibility.Visible; TracingCanvas.Children.Clear(); PatientNameBox.Text = ""; PatientAgeBox.Text = ""; ExamDateBox.Text = DateTime.Now.ToString("dd/MM/yyyy"); ClinicalNotesBox.Text = "";
            _privacyGuard.WipeAllEphemeralFiles(); RefreshMetrics();
        }
        private void OnResetClick(object? sender, RoutedEventArgs e) => ResetSession();
    }
}
