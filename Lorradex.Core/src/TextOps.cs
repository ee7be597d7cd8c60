using System;
using System.Collections.Generic;
using System.Text;

namespace Lorradex.Core
{
    /// <summary>
    /// Plain string helpers that cut the opening and closing parts of a document and map normalized
    /// positions back to the original.
    /// </summary>
    public static class TextOps
    {
        /// <summary>
        /// Extracts a preamble: take lines from the top of the text until we hit a blank line
        /// that occurs at or after index (start+500), where start is the first "between".
        /// If "between" is missing or no such blank line is found, fall back to the first 1000 chars
        /// but only if the input is longer than 1000; otherwise return the entire text.
        /// </summary>
        public static string ExtractPreamble(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // normalize EOL
            var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\u000B", "\n");

            var start = normalized.IndexOf("between", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                // Without "between" the preamble is the first 1000 normalized chars, or all of
                // them when the text is shorter.
                return normalized.Length <= 1000 ? normalized : normalized.Substring(0, 1000);
            }

            var lines = normalized.Split('\n');
            var includedLines = new List<string>();
            var consumed = 0;                  // running char count of consumed text (with '\n' separators)
            // Clamped so that a "between" near the end can still be matched by a blank line at the
            // end of the text.
            var minEnd = Math.Min(normalized.Length, start + 500);
            var stoppedAtBlank = false;

            foreach (var line in lines)
            {
                includedLines.Add(line);
                // This adds one for the last line too, which has no '\n' after it, so consumed can
                // be one more than the length.
                consumed += line.Length + 1; // add one for the '\n' we removed by splitting

                // Blank lines before the threshold are kept and do not stop the loop; only a
                // whitespace-only line ending at or after start+500 stops it.
                if (string.IsNullOrWhiteSpace(line) && consumed >= minEnd)
                {
                    stoppedAtBlank = true; // found a blank line at/after start+500
                    break;
                }
            }

            // Trim drops the stopping blank line and any leading blank lines.
            var result = string.Join("\n", includedLines).Trim();

            // No qualifying blank line: fall back to the first 1000 chars
            if (!stoppedAtBlank)
            {
                return normalized.Length <= 1000 ? normalized : normalized.Substring(0, 1000);
            }

            return result;
        }

        public static string ExtractDocumentEnd(string? text, int maxChars = 1000)
        {
            if (string.IsNullOrEmpty(text) || maxChars <= 0) return string.Empty;

            // normalize EOL so "\n" logic matches your pipeline
            var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\u000B", "\n");

            // The tail is counted on normalized text, so each CRLF counts as one char. For
            // example, 1200 normalized chars with maxChars 1000 keep positions 200 to 1199.
            if (normalized.Length > maxChars)
                return normalized.Substring(normalized.Length - maxChars, maxChars);

            return normalized;
        }

        // Normalize for WordDiff, and ALSO produce a map:
        // normalized index -> original index (start index in the original file)
        public static (string normalized, int[] map) NormalizeForWordDiffWithMap(string? text)
        {
            // Even empty text gets a map of length 1, the sentinel 0, so map.Length is always
            // normalized.Length + 1.
            if (string.IsNullOrEmpty(text))
                return (string.Empty, new[] { 0 });

            var sb = new StringBuilder(text.Length);

            // Allocate one extra slot so the END sentinel can be text.Length
            var normToOrig = new List<int>(text.Length + 1);

            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];

                if (c == '\r')
                {
                    // '\r' followed by '\n' or '\a' becomes one '\n', so for "a\r\nb" the map is
                    // [0,1,3,4]: 'b' maps to 3 and the sentinel to 4.
                    if (i + 1 < text.Length && (text[i + 1] == '\n' || text[i + 1] == '\u0007'))
                    {
                        // CRLF or CR+'\a' -> single '\n'
                        normToOrig.Add(i);        // map '\n' start to '\r' start
                        sb.Append('\n');
                        i += 2;
                        continue;
                    }

                    // '\r' alone -> '\n'
                    normToOrig.Add(i);
                    sb.Append('\n');
                    i += 1;
                    continue;
                }

                // A standalone '\a' or '\v' also becomes '\n', so sentence and line breaks of
                // either kind split words the same way.
                if (c == '\u0007' || c == '\u000B') // '\a' or '\v'
                {
                    normToOrig.Add(i);
                    sb.Append('\n');
                    i += 1;
                    continue;
                }

                // normal char
                normToOrig.Add(i);
                sb.Append(c);
                i += 1;
            }

            // End sentinel: offset where "document end" begins
            normToOrig.Add(text.Length);

            // Trim trailing whitespace from normalized, but keep the sentinel at the end
            int end = sb.Length;
            while (end > 0 && char.IsWhiteSpace(sb[end - 1])) end--;

            // Trimming keeps one map entry per remaining char plus one, so the last entry points
            // to the original position of the first trimmed char instead of text.Length.
            var map = normToOrig.ToArray();
            if (end != sb.Length)
            {
                // When only whitespace is left, end is 0 and the map keeps just the first char's
                // original index.
                sb.Length = end;
                // keep sentinel: map includes indices for remaining chars + 1 sentinel
                map = map[..(end + 1)];
            }

            return (sb.ToString(), map);
        }
    }
}
