using System.Text;

namespace MIRARIO.Calc.App.Licensing;

/// <summary>
/// Crockford Base32 (0-9 A-Z without I L O U), the alphabet of the 20-character licence code.
/// </summary>
public static class CrockfordBase32
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Upper-cases, maps the look-alikes (I/L → 1, O → 0) and drops every other character
    /// (spaces, dashes, U). Null gives an empty string.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var raw in text)
        {
            var c = char.ToUpperInvariant(raw);
            c = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (Alphabet.IndexOf(c) >= 0)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>Value 0..31 of a normalised character, or -1.</summary>
    public static int ValueOf(char c) => Alphabet.IndexOf(c);
}
