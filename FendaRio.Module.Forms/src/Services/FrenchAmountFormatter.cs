using System;

namespace FendaRio.Module.Forms.Services;

/// <summary>
/// Converts a numeric MAD total into a French word phrase.
/// Example: 1450.00 → "Mille quatre cent cinquante dirhams"
/// </summary>
public static class FrenchAmountFormatter
{
    private static readonly string[] Units =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
        "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
    };

    private static readonly string[] Tens =
    {
        "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt"
    };

    public static string ToDirhams(decimal amount)
    {
        // Zero and negative totals both print as "Zéro dirham"; this also keeps words[0] below
        // from indexing an empty string.
        if (amount <= 0) return "Zéro dirham";
        long dirham = (long)Math.Floor(amount);
        // Centimes come from the fractional part, so 12.345 gives 34 centimes by banker's
        // rounding; 12.999 rounds to 100 centimes, carried into the dirhams as 13.
        int centimes = (int)Math.Round((amount - dirham) * 100);
        if (centimes == 100) { dirham++; centimes = 0; }

        string words = NumberToWords(dirham);
        string uppercased = char.ToUpper(words[0]) + words[1..];
        // Only amounts above one take the plural, so 1.50 reads "Un dirham et cinquante centimes".
        string currencyLabel = dirham > 1 ? "dirhams" : "dirham";

        return centimes > 0
            ? $"{uppercased} {currencyLabel} et {NumberToWords(centimes)} centime{(centimes > 1 ? "s" : "")}"
            : $"{uppercased} {currencyLabel}";
    }

    private static string NumberToWords(long n)
    {
        if (n < 20) return Units[n];

        if (n < 100)
        {
            long t = n / 10, u = n % 10;
            // Seventy and ninety reuse the sixty and eighty stems plus ten to nineteen: 71 gives
            // "soixante et onze", 92 gives "quatre-vingt-douze".
            if (t == 7 || t == 9)
                return Tens[t] + (u == 1 && t == 7 ? " et " : "-") + Units[10 + u];
            // Only a bare eighty keeps the plural "s": 80 gives "quatre-vingts", 85 gives
            // "quatre-vingt-cinq".
            if (u == 0) return Tens[t] + (t == 8 ? "s" : "");
            if (u == 1 && t != 8) return Tens[t] + " et un";
            return Tens[t] + "-" + Units[u];
        }

        if (n < 1000)
        {
            long h = n / 100, rem = n % 100;
            // The plural "s" on cent applies only when nothing follows: 300 gives "trois cents",
            // 310 gives "trois cent dix".
            string hundreds = h == 1 ? "cent" : Units[h] + " cent" + (rem == 0 ? "s" : "");
            return rem == 0 ? hundreds : hundreds + " " + NumberToWords(rem);
        }

        if (n < 1_000_000)
        {
            long t = n / 1000, rem = n % 1000;
            // Mille never takes a plural, and a single thousand is written without "un": 1450
            // gives "mille quatre cent cinquante". Cent and vingt lose their plural before it, so
            // 200 000 gives "deux cent mille".
            string multiplier = NumberToWords(t);
            if (multiplier.EndsWith("cents") || multiplier.EndsWith("vingts")) multiplier = multiplier[..^1];
            string thousands = t == 1 ? "mille" : multiplier + " mille";
            return rem == 0 ? thousands : thousands + " " + NumberToWords(rem);
        }

        long m = n / 1_000_000, mrem = n % 1_000_000;
        string millions = m == 1 ? "un million" : NumberToWords(m) + " millions";
        return mrem == 0 ? millions : millions + " " + NumberToWords(mrem);
    }
}
