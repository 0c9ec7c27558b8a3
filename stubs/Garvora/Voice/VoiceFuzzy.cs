using System.Globalization;
using System.Text;

namespace Garvora.Voice;

/// <summary>Name matching that tolerates speech: case, accents, punctuation and small mishearings.</summary>
public static class VoiceFuzzy
{
    /// <summary>
    /// True when the normalized query is part of the candidate, or every query word starts a candidate word or is
    /// within a small edit distance of one (1 for words of 4+ letters, 2 for 8+).
    /// </summary>
    public static bool NameMatches(string? candidate, string query)
    {
        string c = Normalize(candidate ?? ""), q = Normalize(query);
        if (q.Length == 0 || c.Length == 0) return false;
        if (c.Contains(q, StringComparison.Ordinal)) return true;
        string[] words = c.Split(' ');
        return q.Split(' ').All(w => words.Any(cw => cw.StartsWith(w, StringComparison.Ordinal)
            || (w.Length >= 4 && Distance(cw, w) <= (w.Length >= 8 ? 2 : 1))));
    }

    private static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Replace('ё', 'е');
    }

    private static int Distance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }
}
