/*
 * Exercises the cephalometric side: the Steiner/Tweed angle calculator on a synthetic face whose
 * angles are fixed by construction, the PDF report, JSON round-tripping of the portable file, and
 * the local ONNX landmark detector. xUnit creates a new instance per test, so each test switches
 * to the invariant culture and gets a fresh temporary directory, and Dispose undoes both. The ONNX
 * tests write a one-node AveragePool model and its model.json into that directory, so detection
 * runs without a trained network.
 */
using System.Globalization;
using System.Text.Json;
using FendaRio.Core.Config;
using FendaRio.Module.Ceph.Models;
using FendaRio.Module.Ceph.Services;
using Onnx;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;

namespace FendaRio.Tests;

public class CephTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor switches culture, so Dispose can put it back.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Unique per test instance; it holds the generated Models folder and is deleted recursively in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fendario_ceph_").FullName;

    public CephTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        Directory.Delete(_dir, true);
    }

    // Image coordinates (y down); deg is counter-clockwise as seen on screen, the face looks right (+x).
    private static CephLandmark At(string id, CephLandmark from, double deg, double len) => new()
    {
        Id = id,
        X = from.X + len * Math.Cos(deg * Math.PI / 180),
        Y = from.Y - len * Math.Sin(deg * Math.PI / 180)
    };

    /// <summary>S-N horizontal; SNA 82, SNB <paramref name="snb"/>, FH at -10°, mandibular plane at -35°
    /// (FMA 25), lower incisor at 55° (IMPA 90, i/NB 25), upper incisor at 284° (I/NA 22, I/i 131),
    /// both incisor tips <paramref name="tip"/> px in front of NA / NB (behind them when negative).</summary>
    private static List<CephLandmark> Face(double snb = 80, double tip = 14)
    {
        // Every point is laid out by angle and length from N. SNA is the 82° gap between the 180°
        // ray to S and the 262° ray to A, and SNB is simply snb, so ANB equals 82 − snb, e.g. 2
        // with the default 80.
        var n = new CephLandmark { Id = "N", X = 600, Y = 200 };
        // The tip is placed 230 px down the NA ray, then pushed along 352° = 262° + 90°,
        // perpendicular to NA, so tip is its signed pixel distance from that line.
        var u1t = At("U1T", At("x", n, 262, 230), 352, tip);
        // Same construction on NB at 260°, matching the default snb of 80; other snb values move B
        // but leave this tip in place.
        var l1t = At("L1T", At("x", n, 260, 300), 350, tip);
        // Po is reached from Or at 170° and Go from Me at 145°, giving FH at −10° and the
        // mandibular plane at −35°, hence FMA 25.
        var or = At("Or", n, 250, 120);
        var me = At("Me", n, 265, 480);
        return
        [
            At("S", n, 180, 220), n, At("A", n, 262, 200), At("B", n, 180 + snb, 350),
            or, At("Po", or, 170, 260), me, At("Go", me, 145, 300),
            u1t, At("U1A", u1t, 104, 80), l1t, At("L1A", l1t, 235, 80)
        ];
    }

    [Fact]
    public void NormalClassIFace_GivesSteinerTweedNorms()
    {
        // No scale is passed, and the expected 4.0 mm for a 14 px tip equals 14 / 3.5.
        var r = SteinerTweedCalculator.Compute(Face());

        // FMIA 65 completes the Tweed triangle: 25 + 90 + 65 = 180.
        Assert.Equal([82.0, 80.0, 2.0, 25.0, 90.0, 65.0, 131.0, 22.0, 25.0, 4.0],
            new[] { r.Sna, r.Snb, r.Anb, r.Fma, r.Impa, r.Fmia, r.Interincisal, r.U1NaAngle, r.L1NbAngle, r.U1NaMm }
                .Select(m => m.Value!.Value));
        Assert.Equal("Classe I Squelettique", r.SkeletalClass);
        Assert.Equal("Classe I squelettique", r.Anb.Status);
        Assert.Equal("Normodivergent", r.Fma.Status);
        Assert.Equal("Normodivergent", r.VerticalPattern);
        Assert.Equal("Normal", r.Interincisal.Status);
        Assert.Equal("Normal", r.Impa.Status);
        Assert.All(r.AllMetrics, m => Assert.Equal("normal", m.Severity));
        // Values in the summary are printed with one decimal and a point, which relies on the
        // invariant culture set in the constructor.
        Assert.Equal("Classe I Squelettique (ANB = 2.0°) • Schéma Normodivergent (FMA = 25.0°) • Inter-incisif = 131.0°", r.Summary);
    }

    /// <summary>
    /// ANB = 82 − snb: 76 gives 6 (Class II), 84 gives −2 (Class III), and 79 gives 3, still Class
    /// I.
    /// </summary>
    [Theory]
    [InlineData(76, 6.0, "Classe II Squelettique", "Classe II squelettique")]
    [InlineData(84, -2.0, "Classe III Squelettique", "Classe III squelettique")]
    [InlineData(79, 3.0, "Classe I Squelettique", "Classe I squelettique")]
    public void MovingPointB_ChangesSkeletalClass(double snb, double anb, string skeletalClass, string anbStatus)
    {
        var r = SteinerTweedCalculator.Compute(Face(snb));

        Assert.Equal(anb, r.Anb.Value!.Value, 1);
        Assert.Equal(skeletalClass, r.SkeletalClass);
        Assert.Equal(anbStatus, r.Anb.Status);
        Assert.StartsWith($"{skeletalClass} (ANB = {anb:0.0}°)", r.Summary);
    }

    /// <summary>
    /// mm = tip / scale: 28 / 7.0 = 4.0. A 0.2 scale is not used, and 14 / 3.5 = 4.0 results
    /// instead. −7 / 3.5 = −2.0 puts both tips behind their lines, so both read as retrusion.
    /// </summary>
    [Theory]
    [InlineData(7.0, 28, 4.0, "Normal", "Normal")]
    [InlineData(0.2, 14, 4.0, "Normal", "Normal")]
    [InlineData(3.5, -7, -2.0, "Rétrusion sup.", "Rétrusion inf.")]
    public void IncisorToNaDistance_UsesScale_OrFallsBackTo3Point5_AndIsNegativeBehindTheLine(double scale, double tip, double mm, string upper, string lower)
    {
        var r = SteinerTweedCalculator.Compute(Face(tip: tip), scale);

        Assert.Equal(mm, r.U1NaMm.Value!.Value, 1);
        Assert.Equal(mm, r.L1NbMm.Value!.Value, 1);
        Assert.Equal($"{mm:0.0} mm", r.U1NaMm.ValueDisplay);
        Assert.Equal((upper, lower), (r.U1NaMm.Status, r.L1NbMm.Status));
    }

    [Fact]
    public void MissingOrUnplacedLandmarks_LeaveMeasuresPending()
    {
        // Dropping Go removes the mandibular plane (FMA, IMPA), and unplacing B removes SNB, ANB
        // and the lower incisor distance to NB. S, N and A still yield SNA.
        var face = Face().Where(l => l.Id != "Go").ToList();
        face.Single(l => l.Id == "B").Placed = false;

        var partial = SteinerTweedCalculator.Compute(face);
        // An empty list must not throw; every metric comes back pending.
        var empty = SteinerTweedCalculator.Compute([]);

        Assert.Equal(82.0, partial.Sna.Value);
        Assert.All(new[] { partial.Snb, partial.Anb, partial.Fma, partial.Impa, partial.L1NbMm }, m =>
        {
            Assert.Null(m.Value);
            Assert.Equal("En attente", m.Status);
            Assert.Equal("—", m.ValueDisplay);
        });
        Assert.All(empty.AllMetrics, m => Assert.Equal(("En attente", "pending"), (m.Status, m.Severity)));
        Assert.Equal("En attente", empty.SkeletalClass);
        Assert.StartsWith("Importez une téléradiographie", partial.Summary);
        // The partial and the empty case get the same import prompt as their summary.
        Assert.Equal(partial.Summary, empty.Summary);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReportPdf_ShowsPatientMeasuresAndSummary_WatermarkAndTracingOnlyWhenGiven(bool evaluation)
    {
        var report = SteinerTweedCalculator.Compute(Face());
        // The tracing image and the watermark are tied to the same flag, so each case checks both
        // together.
        byte[]? png = null;
        if (evaluation)
        {
            // A 40 × 30 solid-colour bitmap encoded as PNG is enough to tell whether an image was
            // embedded.
            using var bmp = new SKBitmap(40, 30);
            bmp.Erase(SKColors.DarkSlateBlue);
            png = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        var bytes = CephReportPdfService.GenerateGenericReportPdf("Karim Tazi", "41", "M", "12/03/2026", 3.5, "Contrôle à 6 mois",
            report, new ClinicProfile { PractitionerName = "Alaoui", ClinicName = "Cabinet Atlas" }, png, evaluation);

        using var pdf = PdfDocument.Open(bytes);
        var pages = pdf.GetPages().ToList();
        string text = string.Concat(string.Concat(pages.Select(p => p.Text)).Where(c => !char.IsWhiteSpace(c)));
        // The summary is squashed the same way as the page text before comparing.
        string Squash(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));
        foreach (var expected in new[] { "Patient(e):KarimTazi", "Sexe:M", "ClasseISquelettique", "82.0°", "131.0°", "Normodivergent", Squash(report.Summary), "Contrôleà6mois" })
            Assert.Contains(expected, text);
        Assert.Equal(evaluation, text.Contains("VERSIOND'ÉVALUATION"));
        // With no PNG the pages must contain no image at all, and with one at least one page must.
        Assert.Equal(evaluation, pages.Any(p => p.GetImages().Any()));
    }

    [Fact]
    public void PortableCephFile_RoundTripsThroughJson_AndGivesTheSameReport()
    {
        var landmarks = Face();
        // The extra landmark is unplaced, has fractional coordinates and a low confidence, and the
        // first landmark gets a confidence too. This way non-default values are carried through
        // serialisation.
        landmarks.Add(new CephLandmark { Id = "Pog", Name = "Pogonion", X = 612.5, Y = 701.25, Placed = false, Confidence = 0.12 });
        landmarks[0].Confidence = 0.87;
        var payload = new PortableCephFile { PatientFullName = "Salma Idrissi", PatientAge = "16", PatientSex = "M", ExamDate = "02/01/2026",
            ScalePxPerMm = 7.25, ClinicalNotes = "Béance", ImageBase64 = Convert.ToBase64String([1, 2, 3, 250]), Landmarks = landmarks };

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        var back = JsonSerializer.Deserialize<PortableCephFile>(json)!;

        Assert.Equal(("Salma Idrissi", "16", "M", "02/01/2026", 7.25, "Béance"),
            (back.PatientFullName, back.PatientAge, back.PatientSex, back.ExamDate, back.ScalePxPerMm, back.ClinicalNotes));
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, Convert.FromBase64String(back.ImageBase64));
        Assert.Equal(landmarks.Select(l => (l.Id, l.Name, l.X, l.Y, l.Placed, l.Confidence)),
            back.Landmarks.Select(l => (l.Id, l.Name, l.X, l.Y, l.Placed, l.Confidence)));
        // Computing the report from both landmark lists must give equal reports, so nothing the
        // calculator reads is lost in JSON.
        Assert.Equal(SteinerTweedCalculator.Compute(landmarks, payload.ScalePxPerMm),
            SteinerTweedCalculator.Compute(back.Landmarks, back.ScalePxPerMm));
    }

    /// <summary>
    /// Writes a model that average-pools the input with kernel and stride both equal to stride.
    /// Each output cell is then the mean of a stride × stride block, so a bright spot in the image
    /// stays brightest in the heatmaps. The three channels line up with the three landmark names in
    /// model.json, which also gives inputSize, stride, zero mean and unit std.
    /// </summary>
    private void WriteAveragePoolModel(int size, int stride)
    {
        static ValueInfoProto Tensor(string name, params long[] dims)
        {
            var shape = new TensorShapeProto();
            shape.Dim.AddRange(dims.Select(d => new TensorShapeProto.Types.Dimension { DimValue = d }));
            return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape } } };
        }
        // Sets the same value twice, once per spatial axis, height and width.
        static AttributeProto Ints(string name, long v) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { v, v } };

        var node = new NodeProto { OpType = "AveragePool", Name = "pool", Input = { "image" }, Output = { "heatmaps" },
            Attribute = { Ints("kernel_shape", stride), Ints("strides", stride) } };
        var graph = new GraphProto { Name = "ceph_test", Node = { node },
            Input = { Tensor("image", 2, 3, size, size) }, Output = { Tensor("heatmaps", 2, 3, size / stride, size / stride) } };
        var model = new ModelProto { IrVersion = 8, Graph = graph, OpsetImport = { new OperatorSetIdProto { Domain = "", Version = 13 } } };

        // The engine is later pointed at this Models folder, where it looks for
        // ceph_landmarks.onnx beside model.json.
        var models = Directory.CreateDirectory(Path.Combine(_dir, "Models")).FullName;
        model.WriteToFile(Path.Combine(models, "ceph_landmarks.onnx"));
        File.WriteAllText(Path.Combine(models, "model.json"),
            $$"""{"backbone":"test","inputSize":{{size}},"stride":{{stride}},"landmarks":["Sella","Nasion","Menton"],"mean":[0,0,0],"std":[1,1,1]}""");
    }

    [Fact]
    public void OnnxEngine_FindsBrightSpot_InOriginalPixels_UnderCatalogueIds()
    {
        // A 128 px input with stride 4 gives 32 × 32 heatmaps.
        WriteAveragePoolModel(128, 4);
        // The image is neither square nor the model's size, so a correct result shows that
        // detections are mapped back to original pixel coordinates.
        const int w = 256, h = 160;
        const double sx = 180, sy = 60;
        var gray = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                gray[y * w + x] = (byte)Math.Round(10 + 245 * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / (2 * 5.0 * 5.0)));

        using var engine = new CephOnnxEngine(Path.Combine(_dir, "Models"));
        Assert.True(engine.IsModelAvailable);
        var result = engine.DetectFromGrayscale(gray, w, h);

        Assert.True(result.Success, result.Message);
        // The catalogue names Sella, Nasion and Menton from model.json come back under the ids S,
        // N and Me, in the same order.
        Assert.Equal(["S", "N", "Me"], result.Landmarks.Select(l => l.Id));
        Assert.All(result.Landmarks, l =>
        {
            Assert.True(l.Placed);
            Assert.True(Math.Abs(l.X - sx) <= 4 && Math.Abs(l.Y - sy) <= 4, $"{l.Id} at ({l.X}, {l.Y})");
        });
    }

    [Fact]
    public void OnnxEngine_WithoutModel_ReportsMissingModel()
    {
        // The temp directory has no Models folder here, so no model can be found.
        using var engine = new CephOnnxEngine(_dir);

        var result = engine.DetectFromImageBytes([0x89, 0x50, 0x4E, 0x47]);

        Assert.False(engine.IsModelAvailable);
        Assert.False(result.Success);
        Assert.Empty(result.Landmarks);
        Assert.StartsWith("Erreur détection IA locale", result.Message);
        Assert.Contains("Modèle ONNX introuvable", result.Message);
        // The failure message includes the directory that was searched.
        Assert.Contains(_dir, result.Message);
    }
}
