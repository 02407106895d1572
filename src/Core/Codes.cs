using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SelnoMex.Core;

/// <summary>رموز الإقران: توليد ومقارنة بأرقام عربية أو لاتينية.</summary>
public static class Codes
{
    public static string Generate() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    public static string Normalize(string? code)
    {
        var sb = new StringBuilder();
        foreach (var ch in code ?? "")
        {
            // Arabic-Indic (U+0660) and Eastern Arabic-Indic (U+06F0) digits, as phone keyboards
            // type them, count as their ASCII digits.
            if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + ch - '\u0660'));
            else if (ch >= '\u06F0' && ch <= '\u06F9') sb.Append((char)('0' + ch - '\u06F0'));
            // Anything else that is not an ASCII letter or digit (spaces, dashes, direction
            // marks a pasted code carries) is dropped.
            else if (char.IsAsciiLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    public static bool Equal(string? a, string? b)
    {
        var x = Normalize(a); var y = Normalize(b);
        if (x.Length == 0 || y.Length == 0) return false;
        // Fixed-time, so response timing does not reveal how many leading characters matched.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(x), Encoding.ASCII.GetBytes(y));
    }

    public static string ToArabicIndic(string s) =>
        new(s.Select(ch => ch >= '0' && ch <= '9' ? (char)('\u0660' + ch - '0') : ch).ToArray());

    public static string Long(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>null when codes come out ASCII and Arabic digits read back under ar-EG.</summary>
    public static string? SelfCheck()
    {
        var prev = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ar-EG");
            var code = Generate();
            if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return "Generate: " + code;
            if (Normalize(ToArabicIndic(code)) != code) return "Normalize: " + ToArabicIndic(code);
            return null;
        }
        finally { CultureInfo.CurrentCulture = prev; }
    }
}
