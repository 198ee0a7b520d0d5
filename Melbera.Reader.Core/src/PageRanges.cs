/*
 * Turns a user-entered one-based page list into sorted, de-duplicated zero-based indexes, throwing
 * ArgumentException for any part outside 1..count.
 */
namespace Melbera.Reader;

public static class PageRanges
{
    /// <summary>Parses and validates a human range such as "2-4,9" into sorted zero-based page indexes.</summary>
    public static int[] Parse(string? text, int count)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        // Blank text selects every page: count 3 gives [0,1,2].
        if (string.IsNullOrWhiteSpace(text)) return Enumerable.Range(0, count).ToArray();
        SortedSet<int> result = new();
        foreach (string part in text.Replace(';', ',').Split(','))
        {
            // "-3" splits to ["","3"] and fails to parse; "1-2-3" has three bounds; an empty part
            // from "1,,3" fails too.
            string[] bounds = part.Trim().Split('-');
            if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out int start)
                || start < 1 || start > count)
                throw new ArgumentException($"Indica pagine da 1 a {count}, per esempio 1-3,5.");
            int end = start;
            if (bounds.Length == 2 && (!int.TryParse(bounds[1], out end) || end < start || end > count))
                throw new ArgumentException($"Intervallo non valido: {part}.");
            // E.g. "2-4,9;3" with count 10 gives [1,2,3,8]; the SortedSet drops the repeated 3.
            for (int page = start; page <= end; page++) result.Add(page - 1);
        }
        return result.ToArray();
    }
}
