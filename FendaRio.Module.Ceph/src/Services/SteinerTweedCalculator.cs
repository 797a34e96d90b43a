/*
 * Turns a set of landmark coordinates into Steiner and Tweed measurements and a summary report.
 * Compute indexes the placed landmarks by id. It derives each angle or distance through small
 * geometric helpers that return null whenever a needed point is missing or two points coincide. It
 * then passes every value through Eval, which grades it against a mean and tolerance. A null
 * propagates to a "pending" metric rather than an exception, so partial tracings still produce a
 * report; no state is kept between calls.
 */
using FendaRio.Module.Ceph.Models;

namespace FendaRio.Module.Ceph.Services;

/// <summary>
/// Calcul purement géométrique des mesures céphalométriques Steiner & Tweed à partir
/// des coordonnées des repères.
/// Tous les angles sont exprimés en degrés, les distances en mm (via pxPerMm pixels/mm).
/// </summary>
public static class SteinerTweedCalculator
{
    /// <summary>
    /// The default of 3.5 px/mm is also the value substituted when a tiny or non-positive scale is
    /// passed.
    /// </summary>
    public static CephAnalysisReport Compute(IEnumerable<CephLandmark> landmarks, double scalePxPerMm = 3.5)
    {
        // map[id] = point (premier repère portant cet identifiant)
        Dictionary<string, CephLandmark> pts = landmarks
            .Where(l => l.Placed)
            .GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        CephLandmark? S = Get(pts, "S");
        CephLandmark? N = Get(pts, "N");
        CephLandmark? A = Get(pts, "A");
        CephLandmark? B = Get(pts, "B");
        CephLandmark? Po = Get(pts, "Po");
        CephLandmark? Or = Get(pts, "Or");
        CephLandmark? Go = Get(pts, "Go");
        CephLandmark? Me = Get(pts, "Me");
        CephLandmark? Gn = Get(pts, "Gn");
        CephLandmark? U1T = Get(pts, "U1T");
        CephLandmark? U1A = Get(pts, "U1A");
        CephLandmark? L1T = Get(pts, "L1T");
        CephLandmark? L1A = Get(pts, "L1A");

        // Point de convergence mandibulaire : Menton (Me) → Gnathion (Gn)
        CephLandmark? GoMeGnRef = Me ?? Gn;
        // Go-Gn for the SN divergence prefers Gnathion, while the Tweed mandibular plane above
        // prefers Menton; each falls back to the other, so either point alone is enough.
        CephLandmark? GnGoMeRef = Gn ?? Me;

        // ---------------- MESURES ANGULAIRES ----------------
        double? SNA = Angle3(S, N, A);
        double? SNB = Angle3(S, N, B);
        // Difference of the two angles at Nasion, e.g. SNA 84 and SNB 79 give ANB 5.
        double? ANB = (SNA.HasValue && SNB.HasValue) ? SNA.Value - SNB.Value : null;

        // Angle between the Frankfort direction Po→Or and the mandibular direction Go→Me, in the
        // range 0–180°.
        double? FMA = DirectedAngle(Po, Or, Go, GoMeGnRef);
        // The mandibular vector is reversed here (Me→Go) relative to FMA, and the incisor axis
        // runs apex→tip.
        double? IMPA = DirectedAngle(L1A, L1T, GoMeGnRef, Go);
        // When both Tweed angles exist, FMIA is the third angle of the Tweed triangle, e.g. FMA 25
        // and IMPA 90 give 65. Otherwise it falls back to the acute angle between the incisor axis
        // and Frankfort, which needs no mandibular landmark.
        double? FMIA = (FMA.HasValue && IMPA.HasValue)
            ? (180 - FMA.Value - IMPA.Value)
            : LineAngle(L1A, L1T, Po, Or);

        double? GoGnSN = DirectedAngle(S, N, Go, GnGoMeRef);
        double? U1NAAngle = LineAngle(U1A, U1T, N, A);
        double? L1NBAngle = LineAngle(L1A, L1T, N, B);
        double? I_i = DirectedAngle(U1T, U1A, L1T, L1A);

        // Scales at or below 0.2 px/mm are replaced by 3.5, which also keeps the later division
        // away from zero or negative values.
        double ppm = scalePxPerMm > 0.2 ? scalePxPerMm : 3.5;
        double? U1_NA = PointToLineDistanceMm(U1T, N, A, ppm);
        double? L1_NB = PointToLineDistanceMm(L1T, N, B, ppm);

        // Thresholds match the ANB grading below (2 ± 2): above 4 is Class II, below 0 is Class
        // III, and 0 to 4 inclusive is Class I.
        string classSkeletal = ANB.HasValue
            ? (ANB.Value > 4 ? "Classe II Squelettique" : ANB.Value < 0 ? "Classe III Squelettique" : "Classe I Squelettique")
            : "En attente";

        // Each call passes mean, standard deviation and unit, then the low and high labels; the
        // optional last argument replaces "Normal" for the in-range case.
        var mSNA = Eval("SNA", "Position sagittale maxillaire (S-N-A)", SNA, 82, 2, "°", "Rétrognathie maxillaire", "Prognathie maxillaire");
        var mSNB = Eval("SNB", "Position sagittale mandibulaire (S-N-B)", SNB, 80, 2, "°", "Rétrognathie mandibulaire", "Prognathie mandibulaire");
        var mANB = Eval("ANB", "Décalage bases osseuses (A-N-B)", ANB, 2, 2, "°", "Classe III squelettique", "Classe II squelettique", "Classe I squelettique");
        var mFMA = Eval("FMA", "Angle Francfort / Plan mandibulaire (Tweed)", FMA, 25, 3, "°", "Hypodivergent", "Hyperdivergent", "Normodivergent");
        var mIMPA = Eval("IMPA", "Axe incisive inf. / Plan mandibulaire (Tweed)", IMPA, 90, 5, "°", "Linguoversion inf.", "Vestibuloversion inf.");
        var mFMIA = Eval("FMIA", "Axe incisive inf. / Plan de Francfort (Tweed)", FMIA, 65, 5, "°", "Protrusion incisive inf.", "Rétrusion incisive inf.");
        var mGoGnSN = Eval("GoGn-SN", "Divergence faciale (Steiner)", GoGnSN, 32, 5, "°", "Brachyfacial", "Dolichofacial", "Normodivergent");
        var mU1NAAngle = Eval("I / NA (°)", "Inclinaison incisive supérieure", U1NAAngle, 22, 4, "°", "Rétroclinaison sup.", "Proclinaison sup.");
        var mL1NBAngle = Eval("i / NB (°)", "Inclinaison incisive inférieure", L1NBAngle, 25, 4, "°", "Rétroclinaison inf.", "Proclinaison inf.");
        var mInterIncisal = Eval("I / i", "Angle inter-incisif", I_i, 131, 6, "°", "Biprotrusion dentaire", "Birétrusion dentaire");
        var mU1NA = Eval("I - NA (mm)", "Distance linéaire incisive sup. / NA", U1_NA, 4, 2, " mm", "Rétrusion sup.", "Protrusion sup.");
        var mL1NB = Eval("i - NB (mm)", "Distance linéaire incisive inf. / NB", L1_NB, 4, 2, " mm", "Rétrusion inf.", "Protrusion inf.");

        string patternLabel = mFMA.Status;
        // The summary depends only on ANB being available; FMA and the inter-incisal angle show a
        // dash when missing.
        string verdict = mANB.Value is null
            ? "Importez une téléradiographie et lancez la détection IA (ou placez S, N, A, B, Po, Or, Go, Me) pour générer la synthèse."
            : $"{classSkeletal} (ANB = {mANB.Value:0.0}°) • Schéma {mFMA.Status} (FMA = {mFMA.Value?.ToString("0.0") ?? "—"}°) • Inter-incisif = {mInterIncisal.Value?.ToString("0.0") ?? "—"}°";

        return new CephAnalysisReport(
            classSkeletal,
            patternLabel,
            mSNA, mSNB, mANB,
            mFMA, mIMPA, mFMIA, mGoGnSN,
            mU1NAAngle, mL1NBAngle, mInterIncisal, mU1NA, mL1NB,
            verdict);
    }

    // ---------------------------- Helpers ----------------------------

    /// <summary>Angle (degrés) formé par le sommet <paramref name="vertex"/> entre les semi-droites vertex→p1 et vertex→p2.</summary>
    private static double? Angle3(CephLandmark? p1, CephLandmark? vertex, CephLandmark? p2)
    {
        if (p1 is null || vertex is null || p2 is null) return null;
        double v1x = p1.X - vertex.X, v1y = p1.Y - vertex.Y;
        double v2x = p2.X - vertex.X, v2y = p2.Y - vertex.Y;
        double m1 = Math.Sqrt(v1x * v1x + v1y * v1y);
        double m2 = Math.Sqrt(v2x * v2x + v2y * v2y);
        // A zero-length vector has no direction, so the angle is undefined rather than 0.
        if (m1 < 1e-6 || m2 < 1e-6) return null;
        double cos = (v1x * v2x + v1y * v2y) / (m1 * m2);
        // Clamping stops rounding error from pushing the cosine just past ±1, where Acos would
        // return NaN. For example, vectors (1,0) and (0,1) give cosine 0 and 90°.
        return Math.Acos(Math.Clamp(cos, -1.0, 1.0)) * 180.0 / Math.PI;
    }

    /// <summary>Angle orienté entre les vecteurs (a1→a2) et (b1→b2).</summary>
    private static double? DirectedAngle(CephLandmark? a1, CephLandmark? a2, CephLandmark? b1, CephLandmark? b2)
    {
        if (a1 is null || a2 is null || b1 is null || b2 is null) return null;
        double ax = a2.X - a1.X, ay = a2.Y - a1.Y;
        double bx = b2.X - b1.X, by = b2.Y - b1.Y;
        double ma = Math.Sqrt(ax * ax + ay * ay);
        double mb = Math.Sqrt(bx * bx + by * by);
        if (ma < 1e-6 || mb < 1e-6) return null;
        double cos = (ax * bx + ay * by) / (ma * mb);
        // The result is unsigned, in 0–180°; reversing either vector turns θ into 180 − θ, which
        // is why argument order matters for FMA and IMPA.
        return Math.Acos(Math.Clamp(cos, -1.0, 1.0)) * 180.0 / Math.PI;
    }

    /// <summary>Angle aigu (0–90°) entre deux droites définies par deux segments.</summary>
    private static double? LineAngle(CephLandmark? a1, CephLandmark? a2, CephLandmark? b1, CephLandmark? b2)
    {
        double? d = DirectedAngle(a1, a2, b1, b2);
        if (d is null) return null;
        // Folds the vector angle onto undirected lines: 120° becomes 60°, while 30° stays 30°.
        return d.Value > 90 ? 180 - d.Value : d.Value;
    }

    /// <summary>
    /// Example: a line from (0,0) to (0,10) and the point (7,5) give (7·10 − 5·0)/10 = 7 px, which
    /// at 3.5 px/mm is 2 mm.
    /// </summary>
    private static double? PointToLineDistanceMm(CephLandmark? p, CephLandmark? l1, CephLandmark? l2, double pxPerMm)
    {
        if (p is null || l1 is null || l2 is null) return null;
        double dx = l2.X - l1.X, dy = l2.Y - l1.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Coincident end points define no line.
        if (len < 1e-6) return null;
        // Signed perpendicular distance from the cross product over the line length: positive when
        // the tip lies in front of NA/NB (face looking right), negative behind it.
        return ((p.X - l1.X) * dy - (p.Y - l1.Y) * dx) / len / pxPerMm;
    }

    private static CephMetric Eval(string code, string label, double? val, double mean, double sd, string unit,
        string lowLabel, string highLabel, string normalLabel = "Normal")
    {
        // E.g. mean 4 with unit " mm" and sd 2 yields "4 mm ± 2 mm".
        string norm = $"{mean}{unit} ± {sd}{unit}";
        if (val is null)
            return new CephMetric(code, label, null, unit, norm, "En attente", "pending");

        // Grading below uses the unrounded value; only the stored value is rounded to one decimal.
        double rounded = Math.Round(val.Value, 1);
        double diff = val.Value - mean;
        if (Math.Abs(diff) <= sd)
            return new CephMetric(code, label, rounded, unit, norm, normalLabel, "normal");

        // A value within one deviation is normal, up to 1.8 deviations is mild, and beyond that is
        // severe. For example, SNA 85.3 is 3.3 above 82, which is over 2 but under 3.6, so it is
        // mild with the high label "Prognathie maxillaire".
        string severity = Math.Abs(diff) <= sd * 1.8 ? "mild" : "severe";
        string status = diff > 0 ? highLabel : lowLabel;
        return new CephMetric(code, label, rounded, unit, norm, status, severity);
    }

    /// <summary>
    /// Returns null for absent or unplaced ids, which is what lets every dependent measurement
    /// degrade to pending.
    /// </summary>
    private static CephLandmark? Get(Dictionary<string, CephLandmark> pts, string id)
        => pts.TryGetValue(id, out var p) ? p : null;
}
