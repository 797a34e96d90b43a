using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using FendaRio.Module.Ceph.Models;

namespace FendaRio.Module.Ceph.Services
{
    /// <summary>Résultat de la détection automatique IA ONNX Locale.</summary>
    public sealed record CephInferenceResult(
        bool Success,
        string Provider,
        List<CephLandmark> Landmarks,
        double MeanConfidence,
        long ElapsedMs,
        string Message);

    /// <summary>
    /// Moteur d'inférence ONNX Local — Détection automatique CPU
    /// des repères anatomiques céphalométriques.
    /// Pipeline de prétraitement (resize, padding, CLAHE) avec TTA miroir horizontal.
    /// </summary>
    public sealed class CephOnnxEngine : IDisposable
    {
        private readonly string _modelDir;
        private InferenceSession? _session;
        private ModelMeta? _meta;
        private readonly object _loadLock = new();

        public CephOnnxEngine(string? modelDir = null)
        {
            _modelDir = modelDir ?? Path.Combine(AppContext.BaseDirectory, "Models");
        }

        /// <summary>Vérifie si l'environnement local contient le modèle ONNX packagé.</summary>
        public bool IsModelAvailable =>
            File.Exists(Path.Combine(_modelDir, "ceph_landmarks.onnx")) &&
            File.Exists(Path.Combine(_modelDir, "model.json"));

        /// <summary>Charge de manière concurrente sécurisée l'InferenceSession ONNX en RAM (Thread-Safe singleton).</summary>
        private void EnsureLoaded()
        {
            // Double-checked load: the unlocked check avoids taking the lock on every call, and
            // the second check inside the lock stops two threads from both creating a session.
            if (_session != null && _meta != null) return;

            lock (_loadLock)
            {
                if (_session != null && _meta != null) return;

                string metaPath = Path.Combine(_modelDir, "model.json");
                string modelPath = Path.Combine(_modelDir, "ceph_landmarks.onnx");

                if (!File.Exists(metaPath) || !File.Exists(modelPath))
                    throw new FileNotFoundException($"Modèle ONNX introuvable dans {_modelDir}");

                // 1. Chargement des métadonnées du modèle
                string json = File.ReadAllText(metaPath);
                // Metadata is assigned before the session, so a failure building the session
                // leaves _session null and the next call retries the whole load.
                _meta = JsonSerializer.Deserialize<ModelMeta>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? throw new InvalidOperationException("model.json invalide.");

                // 2. Initialisation de la session CPU haute performance avec threads optimisés
                using var opts = new SessionOptions
                {
                    IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                    InterOpNumThreads = 1,
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
                };

                _session = new InferenceSession(modelPath, opts);
            }
        }

        /// <summary>Détecte les landmarks anatomiques d'un cliché céphalométrique latéral (octets bruts).</summary>
        public CephInferenceResult DetectFromImageBytes(byte[] imageBytes, double minConfidence = 0.25)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                EnsureLoaded();

                // Décodage de l'image en niveaux de gris 8 bits
                var (gray, w, h) = DecodeToGrayscale(imageBytes);
                return DetectFromGrayscale(gray, w, h, minConfidence, sw);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing model or undecodable bytes, is returned as an
                // unsuccessful result instead of being thrown; DetectFromGrayscale called directly
                // does throw.
                return new CephInferenceResult(false, "ONNX Local", new List<CephLandmark>(), 0, sw.ElapsedMilliseconds, 
                    $"Erreur détection IA locale : {ex.Message}");
            }
        }

        /// <summary>Détecte les repères à partir d'un tableau de pixels en niveaux de gris (8 bits).</summary>
        public CephInferenceResult DetectFromGrayscale(byte[] gray, int width, int height, double minConfidence = 0.25, Stopwatch? sw = null)
        {
            sw ??= Stopwatch.StartNew();
            EnsureLoaded();

            // Non-positive or missing values in model.json fall back to 512, 4 and the ImageNet
            // mean and std; mean and std are used only when they have exactly three entries.
            int size = _meta!.InputSize > 0 ? _meta.InputSize : 512;
            int stride = _meta.Stride > 0 ? _meta.Stride : 4;
            float[] mean = _meta.Mean is { Length: 3 } m ? m : new[] { 0.485f, 0.456f, 0.406f };
            float[] std = _meta.Std is { Length: 3 } s ? s : new[] { 0.229f, 0.224f, 0.225f };

            // ════════════════════════════════════════════════════════════════════
            // ÉTAPE 1 : Prétraitement (Resize + Padding + CLAHE)
            // ════════════════════════════════════════════════════════════════════
            double scale = size / (double)Math.Max(width, height);
            // The longer side fills the square input and the other keeps the aspect ratio; Max(1,
            // ...) keeps a very thin image from collapsing to zero width or height.
            int newW = Math.Max(1, (int)Math.Round(width * scale));
            int newH = Math.Max(1, (int)Math.Round(height * scale));
            // Centred letterbox: the offsets are reused later to remove the padding from predicted
            // coordinates.
            int x0 = (size - newW) / 2;
            int y0 = (size - newH) / 2;

            // a. Redimensionnement (conserve le ratio dans le carré d'entrée)
            byte[] resized = ResizeGrayscaleBilinear(gray, width, height, newW, newH);

            // b. Padding / letterbox noir autour de l'image source
            byte[] canvas = new byte[size * size];
            for (int y = 0; y < newH; y++)
            {
                Buffer.BlockCopy(resized, y * newW, canvas, (y0 + y) * size + x0, newW);
            }

            // c. Application de l'égalisation d'histogramme adaptative CLAHE contrast-limited
            byte[] claheGray = ApplyClahe(canvas, size, size, clipLimit: 2.0, tilesX: 8, tilesY: 8);

            // d. Conversion du niveau de gris en tenseur 4D [2, 3, size, size]
            // f32 normalized ImageNet norm, indice 0 = original, indice 1 = horizontal flip (TTA)
            var inputTensor = new DenseTensor<float>(new[] { 2, 3, size, size });
            // The single grey plane is copied into all three channels, each normalised with its
            // own mean and std.
            for (int c = 0; c < 3; c++)
            {
                float meanC = mean[c];
                float invStdC = 1f / std[c];
                for (int y = 0; y < size; y++)
                {
                    int rowOff = y * size;
                    for (int x = 0; x < size; x++)
                    {
                        float val = (claheGray[rowOff + x] / 255f - meanC) * invStdC;
                        // Voie 0 : image normale
                        inputTensor[0, c, y, x] = val;
                        // Voie 1 : image miroir horizontal (TTA)
                        inputTensor[1, c, y, size - 1 - x] = val;
                    }
                }
            }

            // ════════════════════════════════════════════════════════════════════
            // ÉTAPE 2 : Inférence ONNX Runtime (CPU)
            // ════════════════════════════════════════════════════════════════════
            string inputName = _session!.InputMetadata.Keys.First();
            using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) });
            var heat = results.First().AsTensor<float>();

            int K = heat.Dimensions[1];
            int Gy = heat.Dimensions[2];
            int Gx = heat.Dimensions[3];

            // Facteur d'échelle sur l'image de base (avant padding)
            double baseScaleX = newW / (double)width;
            double baseScaleY = newH / (double)height;

            // ════════════════════════════════════════════════════════════════════
            // ÉTAPE 3 : Décodage heatmap → Coordonnées pixels + raffinement sous-pixel
            // ════════════════════════════════════════════════════════════════════
            List<CephLandmark> landmarks = new List<CephLandmark>();
            List<double> confidences = new List<double>();
            string[] landmarkNames = _meta.Landmarks ?? Array.Empty<string>();

            // Parcourir les canaux de repères détectés par le modèle
            for (int ki = 0; ki < Math.Min(K, landmarkNames.Length); ki++)
            {
                // Recherche du pixel de score maximal dans la heatmap
                float[] flatMap = new float[Gy * Gx];
                float maxVal = float.NegativeInfinity;
                int maxIdx = 0;

                for (int gy = 0; gy < Gy; gy++)
                {
                    int rowBase = gy * Gx;
                    for (int gx = 0; gx < Gx; gx++)
                    {
                        // Moyenne TTA des deux flux (original + miroir restauré)
                        float vOrig = heat[0, ki, gy, gx];
                        // The mirrored pass saw column x at size-1-x, so its heatmap is read back
                        // at Gx-1-gx to align both passes on the same cell before averaging; this
                        // assumes the model's output grid is itself mirror-symmetric in width.
                        float vFlip = heat[1, ki, gy, Gx - 1 - gx];
                        float v = 0.5f * (vOrig + vFlip);

                        flatMap[rowBase + gx] = v;
                        if (v > maxVal)
                        {
                            maxVal = v;
                            maxIdx = rowBase + gx;
                        }
                    }
                }

                int cy = maxIdx / Gx;
                int cx = maxIdx % Gx;

                // Raffinement sous-pixel parabolique en log(p) sur les voisins de chaque axe
                double fx = cx;
                double fy = cy;
                // Refinement needs both neighbours on the axis, so peaks on the grid border keep
                // their integer coordinate.
                if (cx >= 1 && cx < Gx - 1)
                    fx += LogParabolaOffset(flatMap[cy * Gx + cx - 1], flatMap[cy * Gx + cx], flatMap[cy * Gx + cx + 1]);
                if (cy >= 1 && cy < Gy - 1)
                    fy += LogParabolaOffset(flatMap[(cy - 1) * Gx + cx], flatMap[cy * Gx + cx], flatMap[(cy + 1) * Gx + cx]);

                // Retrouver les coordonnées absolues sur l'image source (X, Y)
                // 1. Re-scale du heatmap vers le canvas d'entrée
                double xc = fx * stride + stride / 2.0 - 0.5;
                double yc = fy * stride + stride / 2.0 - 0.5;

                // 2. Retrait de l'offset de padding noir
                double xBase = xc - x0 + 0.5;
                double yBase = yc - y0 + 0.5;

                // 3. Retour à l'échelle de l'image originale
                double xN = (xBase / baseScaleX) - 0.5;
                double yN = (yBase / baseScaleY) - 0.5;

                // Clamp et arrondi sur l'image 0..(Width-1) et 0..(Height-1)
                double xPix = Math.Round(Math.Clamp(xN, 0, width - 1), 2);
                double yPix = Math.Round(Math.Clamp(yN, 0, height - 1), 2);

                // Détermination Confiance
                double conf = Math.Round(Math.Clamp(maxVal, 0, 1), 3);
                string aarizName = landmarkNames[ki];

                // Mapping au catalogue standard
                if (CephLandmarkCatalog.AarizNameToId.TryGetValue(aarizName, out string? stdId) &&
                    CephLandmarkCatalog.ById.TryGetValue(stdId, out var stdDef))
                {
                    bool placed = conf >= minConfidence;
                    if (placed) confidences.Add(conf);

                    landmarks.Add(new CephLandmark
                    {
                        Id = stdId,
                        Name = stdDef.FrenchName,
                        X = xPix,
                        Y = yPix,
                        Placed = placed,
                        Confidence = conf
                    });
                }
            }

            // Tri des repères selon l'ordre du catalogue standard
            var orderMap = CephLandmarkCatalog.Standard.Select((d, idx) => (d.Id, idx))
                                .ToDictionary(t => t.Id, t => t.idx, StringComparer.OrdinalIgnoreCase);
            // Ids missing from the standard catalogue sort last with rank 999.
            landmarks.Sort((a, b) => orderMap.GetValueOrDefault(a.Id, 999).CompareTo(orderMap.GetValueOrDefault(b.Id, 999)));

            // With no placed landmark the mean is 0 rather than an exception from Average on an
            // empty list.
            double meanConf = confidences.Count > 0 ? Math.Round(confidences.Average(), 3) : 0.0;
            sw.Stop();

            string provLabel = $"SmileCeph ONNX ({_meta.Backbone} {size}px • MRE {_meta.Test?.MreMm:0.00}mm)";
            return new CephInferenceResult(true, provLabel, landmarks, meanConf, sw.ElapsedMilliseconds, 
                $"Détection IA locale réussie : {landmarks.Count(l => l.Placed)}/{landmarks.Count} repères ({meanConf*100:0}% confiance) en {sw.ElapsedMilliseconds} ms.");
        }

        /// <summary>Décodage WPF en niveaux de gris pur 8-bits (byte[]).</summary>
        private static (byte[] gray, int w, int h) DecodeToGrayscale(byte[] imageBytes)
        {
            using var ms = new MemoryStream(imageBytes);
            // Only the first frame is used; every pixel format is converted to 8-bit grey, and the
            // buffer stride equals the width because Gray8 uses one byte per pixel.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            var gray = new FormatConvertedBitmap(frame, PixelFormats.Gray8, null, 0);
            int w = gray.PixelWidth, h = gray.PixelHeight;
            byte[] buf = new byte[w * h];
            gray.CopyPixels(buf, w, 0);
            return (buf, w, h);
        }

        /// <summary>Redimensionnement d'image niveaux de gris par interpolation bilinéaire sous-pixel haute précision.</summary>
        private static byte[] ResizeGrayscaleBilinear(byte[] src, int sw, int sh, int dw, int dh)
        {
            byte[] dst = new byte[dw * dh];
            double ratioX = (double)sw / dw;
            double ratioY = (double)sh / dh;

            for (int dy = 0; dy < dh; dy++)
            {
                // Pixel centres are aligned: destination centre dy+0.5 maps to the matching source
                // centre, so a resize by 1 reproduces the source exactly.
                double syF = (dy + 0.5) * ratioY - 0.5;
                // Indices clamp at the edges, so border pixels repeat instead of reading outside
                // the source.
                int sy0 = Math.Clamp((int)Math.Floor(syF), 0, sh - 1);
                int sy1 = Math.Clamp(sy0 + 1, 0, sh - 1);
                double dyF = Math.Clamp(syF - sy0, 0.0, 1.0);

                for (int dx = 0; dx < dw; dx++)
                {
                    double sxF = (dx + 0.5) * ratioX - 0.5;
                    int sx0 = Math.Clamp((int)Math.Floor(sxF), 0, sw - 1);
                    int sx1 = Math.Clamp(sx0 + 1, 0, sw - 1);
                    double dxF = Math.Clamp(sxF - sx0, 0.0, 1.0);

                    double p00 = src[sy0 * sw + sx0];
                    double p10 = src[sy0 * sw + sx1];
                    double p01 = src[sy1 * sw + sx0];
                    double p11 = src[sy1 * sw + sx1];

                    double top = p00 * (1 - dxF) + p10 * dxF;
                    double bottom = p01 * (1 - dxF) + p11 * dxF;
                    double interp = top * (1 - dyF) + bottom * dyF;

                    dst[dy * dw + dx] = (byte)Math.Clamp(Math.Round(interp), 0, 255);
                }
            }
            return dst;
        }

        /// <summary>
        /// Égalisation d'histogramme adaptative contrast-limitée (CLAHE).
        /// Calcule les histogrammes par tuiles, applique le cliplimit par redistribution, puis interpole bilinéairement les CDF des tuiles voisines.
        /// </summary>
        public static byte[] ApplyClahe(byte[] gray, int w, int h, double clipLimit = 2.0, int tilesX = 8, int tilesY = 8)
        {
            int tileW = Math.Max(1, w / tilesX);
            int tileH = Math.Max(1, h / tilesY);
            int tilePixels = tileW * tileH;
            // Example: a 64x64 tile at clip 2.0 gives 2*4096/256 = 32 counts per bin at most.
            int clipThreshold = Math.Max(1, (int)(clipLimit * tilePixels / 256.0));

            // LUTs par tuile calculés sur 256 niveaux de gris
            byte[,][] tileLUTs = new byte[tilesY, tilesX][];

            for (int ty = 0; ty < tilesY; ty++)
            {
                int yStart = ty * tileH;
                // The last tile row and column absorb the remainder when the size does not divide
                // evenly, so every pixel is counted once.
                int yEnd = ty == tilesY - 1 ? h : yStart + tileH;

                for (int tx = 0; tx < tilesX; tx++)
                {
                    int xStart = tx * tileW;
                    int xEnd = tx == tilesX - 1 ? w : xStart + tileW;

                    // 1. Histogramme local
                    int[] hist = new int[256];
                    int totalPix = 0;
                    for (int y = yStart; y < yEnd; y++)
                    {
                        int rowOff = y * w;
                        for (int x = xStart; x < xEnd; x++)
                        {
                            hist[gray[rowOff + x]]++;
                            totalPix++;
                        }
                    }

                    // 2. Redistribution avec clipping (Clip & Waterfall)
                    int excess = 0;
                    for (int i = 0; i < 256; i++)
                    {
                        if (hist[i] > clipThreshold)
                        {
                            excess += hist[i] - clipThreshold;
                            hist[i] = clipThreshold;
                        }
                    }

                    // Clipped counts are spread evenly over all bins, with the remainder going one
                    // each to the lowest bins, so the histogram total stays equal to totalPix.
                    int increment = excess / 256;
                    int residual = excess % 256;
                    for (int i = 0; i < 256; i++)
                    {
                        hist[i] += increment + (i < residual ? 1 : 0);
                    }

                    // 3. CDF cumulative mappée 0-255
                    byte[] lut = new byte[256];
                    int cdf = 0;
                    // The last CDF value equals totalPix, so the brightest level always maps to
                    // 255.
                    double scale = 255.0 / Math.Max(1, totalPix);
                    for (int i = 0; i < 256; i++)
                    {
                        cdf += hist[i];
                        lut[i] = (byte)Math.Clamp(Math.Round(cdf * scale), 0, 255);
                    }
                    tileLUTs[ty, tx] = lut;
                }
            }

            // 4. Interpolation bilinéaire entre les 4 tuiles les plus proches (transition fluide)
            byte[] output = new byte[w * h];
            for (int y = 0; y < h; y++)
            {
                // Tile LUTs are anchored at tile centres; pixels before the first centre or after
                // the last clamp to the edge tile with weight limited to 0..1.
                double fy = (y - tileH * 0.5) / (double)tileH;
                int ty0 = Math.Clamp((int)Math.Floor(fy), 0, tilesY - 1);
                int ty1 = Math.Clamp(ty0 + 1, 0, tilesY - 1);
                double wy = Math.Clamp(fy - ty0, 0.0, 1.0);

                int rowOff = y * w;

                for (int x = 0; x < w; x++)
                {
                    double fx = (x - tileW * 0.5) / (double)tileW;
                    int tx0 = Math.Clamp((int)Math.Floor(fx), 0, tilesX - 1);
                    int tx1 = Math.Clamp(tx0 + 1, 0, tilesX - 1);
                    double wx = Math.Clamp(fx - tx0, 0.0, 1.0);

                    int val = gray[rowOff + x];

                    // Valeurs des 4 tuiles voisines
                    double t00 = tileLUTs[ty0, tx0][val];
                    double t10 = tileLUTs[ty0, tx1][val];
                    double t01 = tileLUTs[ty1, tx0][val];
                    double t11 = tileLUTs[ty1, tx1][val];

                    double top = t00 * (1 - wx) + t10 * wx;
                    double bottom = t01 * (1 - wx) + t11 * wx;
                    double interp = top * (1 - wy) + bottom * wy;

                    output[rowOff + x] = (byte)Math.Clamp(Math.Round(interp), 0, 255);
                }
            }
            return output;
        }

        /// <summary>Sous-pixel Gaussien (alignement log-parabolique) le long de l'axe X et Y (Parité Aariz/Python).</summary>
        private static double LogParabolaOffset(float l, float c, float r)
        {
            // Probabilities are floored at 1e-6 before the log so that zero or negative heatmap
            // values do not yield infinities or NaN.
            double lv = Math.Log(Math.Max(l, 1e-6));
            double cv = Math.Log(Math.Max(c, 1e-6));
            double rv = Math.Log(Math.Max(r, 1e-6));
            double den = lv - 2 * cv + rv;
            // A non-negative second difference means the three log values are flat or convex, so
            // no peak lies between the neighbours and the integer cell is kept.
            if (den >= -1e-9) return 0.0; // p maximum n'est pas un pic local dans le log-domaine
            // The offset is limited to half a cell so refinement never moves the point past a
            // neighbouring cell.
            return Math.Clamp(0.5 * (lv - rv) / den, -0.5, 0.5);
        }

        /// <summary>
        /// Dispose releases only the session; a later detection call would reload it, since _meta
        /// is still set and the null session fails the check.
        /// </summary>
        public void Dispose()
        {
            _session?.Dispose();
            _session = null;
        }

        /// <summary>Métadonnées lues depuis le fichier model.json.</summary>
        private sealed class ModelMeta
        {
            public string Backbone { get; set; } = "convnext_atto";
            public int InputSize { get; set; } = 512;
            public int Stride { get; set; } = 4;
            public string[]? Landmarks { get; set; }
            public float[]? Mean { get; set; }
            public float[]? Std { get; set; }
            public ModelEval? Test { get; set; }
        }

        private sealed class ModelEval
        {
            public double MreMm { get; set; }
        }
    }
}
