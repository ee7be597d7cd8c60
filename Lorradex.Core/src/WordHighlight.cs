/*
 * Finds passages in a Word document from anchor strings plus a fractional position hint,
 * highlights the whole sentences around them, and rewrites a located span as tracked revisions.
 * Locating uses Word's Find on bounded ranges: first a window around the hinted position, then a
 * wider range, then a token search that allows short gaps when the exact text is absent. Anchor
 * pairs are resolved by pairing each early start hit with the first end anchor after it and
 * keeping the smallest span. Editing has two routes: a word-level diff whose deletes and inserts
 * map to document positions and run right to left, and a paragraph-level alignment that
 * overwrites, deletes and inserts whole paragraphs block by block from the end. Both routes switch
 * revision tracking on for the edit and restore the earlier setting afterwards.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Range = Microsoft.Office.Interop.Word.Range;

namespace Lorradex.Core
{
    /// <summary>
    /// Every member is static and acts only on the Document and Range objects passed in; the only
    /// static field is a read-only word set, so no state carries over between calls.
    /// </summary>
    public static class WordHighlight
    {
        // --------- tiny helpers -------------------------------------------------

        internal static void ConfigureFind(Range r, string text, bool forward = true, bool wildcards = false)
        {
            // Clear any stale settings/format that might block matches
            r.Find.ClearFormatting();

            // If the text is very long, prefer prefix matching for robustness
            bool bigText = text != null && text.Length > 250;
            // Anchors longer than 250 characters are cut to their first 250, and whole-word
            // matching is turned off for them because the cut can end mid-word; e.g. a
            // 400-character anchor searches for its first 250 characters as plain text.
            if (bigText) text = text.Substring(0, 250);

            // A null anchor becomes an empty search text.
            r.Find.Text = text ?? string.Empty;
            r.Find.MatchWildcards = wildcards;          // OFF by default
            r.Find.MatchCase = false;
            r.Find.MatchWholeWord = !bigText;           // allow partial on big lines
            // Only the backward token check in FindByBoundedTokens passes false here.
            r.Find.Forward = forward;
            // With wdFindStop, a Find that reaches the end of its range fails instead of
            // continuing from the document start, so each search stays inside the range it was
            // configured on.
            r.Find.Wrap = WdFindWrap.wdFindStop;        // don’t wrap to the whole file
        }

        // Expand any char range to full sentence(s).
        private static Range ToSentenceRange(Document doc, Range baseRange, int maxSentences = 0)
        {

            // A null base range yields a copy of the whole document content.
            if (baseRange == null) return doc.Content.Duplicate;

            // Anchor start to the sentence that contains baseRange.Start
            Range a = TryRange(doc, baseRange.Start, baseRange.Start) ?? doc.Content.Duplicate;

            // Anchor end using the last character to avoid boundary glitches
            int endAnchor = Math.Max(baseRange.Start, baseRange.End - 1);
            // The end is anchored on the last character rather than on End, because End sits just
            // past the text and can fall in the next sentence; e.g. a hit [120,135) anchors on
            // 134. For an empty range both anchors are Start.
            Range b = TryRange(doc, endAnchor, endAnchor) ?? a;

            // Get the sentence containing the start
            Range aSent = a;
            Range bSent = b;
            // If Word cannot give a sentence, the collapsed anchor itself is kept, which usually
            // makes the later short-length check apply.
            try { aSent = a.Sentences.First; } catch { }
            try { bSent = b.Sentences.First; } catch { }

            // The union of both sentences covers a hit that crosses sentence boundaries; e.g. a
            // start sentence [100,180) and an end sentence [180,260) give [100,260).
            int start = Math.Min(aSent.Start, bSent.Start);
            int end = Math.Max(aSent.End, bSent.End);

            Range sentenceRange = TryRange(doc, start, end) ?? doc.Content.Duplicate;

            // Optional: clamp to N sentences
            if (maxSentences > 0)
            {

                try
                {
                    Sentences s = sentenceRange.Sentences;

                    // Only the first maxSentences sentences are kept; with 2 and sentences
                    // [100,180), [180,260), [260,300) the result is [100,260). The default 0 skips
                    // this step.
                    if (s.Count > maxSentences)
                    {
                        Range clamp = s[1].Duplicate;
                        for (int i = 2; i <= maxSentences && i <= s.Count; i++)
                            clamp.SetRange(clamp.Start, s[i].End);
                        sentenceRange = clamp;
                    }

                }
                catch { /* ignore clamp errors */ }
            }

            // Fallback if still tiny (rare)
            if (sentenceRange.End - sentenceRange.Start < 5)
            {

                // A result shorter than five characters is replaced by the union of the paragraphs
                // that hold the two anchors; the previous range is kept if building that range
                // fails.
                Range aPara = a, bPara = b;
                try { aPara = a.Paragraphs.First.Range; } catch { }
                try { bPara = b.Paragraphs.First.Range; } catch { }
                start = Math.Min(aPara.Start, bPara.Start);
                end = Math.Max(aPara.End, bPara.End);
                sentenceRange = TryRange(doc, start, end) ?? sentenceRange;
            }

            return sentenceRange;
        }
        // EXACT highlight: find the term's anchors, build a range, and expand to sentence(s)
        public static Range GetSentenceRangeForTerm(Document doc, string inputText, ImportantTerm t)
        {
            // The position scale is the caller's text length when one is given, otherwise the
            // character count of the document content.
            int docLen = inputText?.Length ?? Math.Max(0, doc.Content.End - doc.Content.Start);
            // PositionHint is clamped to [0,1] and scaled; e.g. hint 0.42 over 10,000 characters
            // gives 4,200, and hint 1.7 gives 10,000.
            int approx = (int)Math.Round(Math.Max(0d, Math.Min(1d, t.PositionHint)) * docLen);

            // Terms marked short, or whose two anchors are the same string, are located by the
            // start anchor alone; the result is its sentence range, or null when nothing matches.
            if (t.ShortSpan || string.Equals(t.StartAnchor, t.EndAnchor, StringComparison.Ordinal))
            {
                var hit = FindAnchorNear(doc, t.StartAnchor, approx, 2000);
                if (hit == null) return null;
                var r = TryRange(doc, hit.Start, hit.End);
                if (r != null) return ToSentenceRange(doc, r);
                return null;
            }

            // Otherwise start and end anchors are paired. If no pair fits the span limit, the
            // start anchor alone decides the sentence.
            var span = ResolveBySmallestSpan(doc, t.StartAnchor, t.EndAnchor, approx);
            if (span == null)
            {
                // fallback: start only
                var h = FindAnchorNear(doc, t.StartAnchor, approx, 2000);
                if (h == null) return null;
                var r = TryRange(doc, h.Start, h.End);
                if (r != null) return ToSentenceRange(doc, r);
                return null;
            }

            var (s, e) = span.Value;
            // The pair range runs from the start of the start hit to the end of the end hit, then
            // is widened to whole sentences. This method computes the same range that
            // HighlightSingleTerm colors, but applies no formatting.
            var pairRange = TryRange(doc, s.Start, e.End);
            if (pairRange != null) return ToSentenceRange(doc, pairRange);
            return null;
        }

        // Find the nearest occurrence of `anchor` close to approxCharPos.
        // Strategy: try a bounded window [approx±radius], then fall back to whole doc.
        internal static Range FindAnchorNear(Document doc, string anchor, int approxCharPos, int radius = 2000)
        {
            // Blank or whitespace-only anchors never match.
            if (string.IsNullOrWhiteSpace(anchor)) return null;

            int docEnd;
            // A document whose content cannot be read gives null rather than an exception.
            try { docEnd = doc.Content.End; } catch (COMException) { return null; }

            // The window is [approx−radius, approx+radius] clipped to the document; e.g. approx
            // 4,200 with radius 2000 gives [2200,6200], and approx 500 gives [0,2500]. A negative
            // radius counts as its absolute value.
            int windowStart = Math.Max(0, approxCharPos - Math.Abs(radius));
            int windowEnd = Math.Min(docEnd, approxCharPos + Math.Abs(radius));

            // 1) Search bounded window
            Range window = null;
            try
            {
                window = TryRange(doc, windowStart, windowEnd);
                if (window != null)
                {
                    ConfigureFind(window, anchor);
                    // A successful Execute narrows window to the first match in it, scanning from
                    // the window's start. The Duplicate is returned because window itself is
                    // released in finally.
                    if (window.Find.Execute())
                    {
                        // window now refers to the found text
                        return window.Duplicate;
                    }

                    // concise variant: "A B C…" → "A B … C"
                    var tight = FindByBoundedTokens(doc, window, anchor, maxGapChars: 80);
                    // When the exact text is absent, a gapped token match inside the same window
                    // is accepted before the search is widened.
                    if (tight != null) return tight;

                }
            }
            catch (COMException) { return null; }
            finally
            {
                // The window object is released on every path; callers get only the Duplicate made
                // before the release.
                if (window != null) { try { Marshal.ReleaseComObject(window); } catch { } }
            }

            // 2) Fall back to whole-doc search
            Range full = null;
            try
            {
                // The second pass searches the whole content from its start, so a hit found here
                // is the first in the document, regardless of distance from the hint.
                full = doc.Content?.Duplicate;
                if (full == null) return null;
                ConfigureFind(full, anchor);
                if (full.Find.Execute())
                {
                    return full.Duplicate;
                }

                // concise variant on whole doc
                var tight = FindByBoundedTokens(doc, full, anchor, maxGapChars: 80);
                if (tight != null) return tight;

            }
            catch (COMException) { return null; }
            finally
            {
                if (full != null) { try { Marshal.ReleaseComObject(full); } catch { } }
            }

            // Null when neither exact nor gapped matching finds the anchor anywhere.
            return null;
        }

        // Find the nearest occurrence of anchor at/after `fromChar`
        internal static Range FindAnchorForward(Document doc, int fromChar, string anchor, int maxDistance = 8000)
        {
            if (string.IsNullOrWhiteSpace(anchor)) return null;

            int docEnd;
            try { docEnd = doc.Content.End; } catch (COMException) { return null; }

            // The forward window is at least 1000 characters; e.g. fromChar 3000 with the default
            // 8000 ends at 11000, and maxDistance 200 still ends at 4000. Both are clipped to the
            // document end.
            int windowEnd = Math.Min(docEnd, fromChar + Math.Max(1000, maxDistance));

            // window first
            Range window = null;
            try
            {
                // The search starts exactly at fromChar, so a match that begins at fromChar
                // counts.
                window = TryRange(doc, fromChar, windowEnd);
                if (window != null)
                {
                    ConfigureFind(window, anchor);
                    if (window.Find.Execute())
                        return window.Duplicate;

                    var tight = FindByBoundedTokens(doc, window, anchor, maxGapChars: 80);
                    if (tight != null) return tight;

                }
            }
            catch (COMException) { return null; }
            finally
            {
                if (window != null) { try { Marshal.ReleaseComObject(window); } catch { } }
            }

            // then doc
            Range full = null;
            try
            {
                // The fallback covers everything from fromChar to the document end, so any hit
                // lies at or after fromChar.
                full = TryRange(doc, fromChar, docEnd);
                if (full == null) return null;
                ConfigureFind(full, anchor);
                if (full.Find.Execute())
                    return full.Duplicate;

                var tight = FindByBoundedTokens(doc, full, anchor, maxGapChars: 80);
                if (tight != null) return tight;

            }
            catch (COMException) { return null; }
            finally
            {
                if (full != null) { try { Marshal.ReleaseComObject(full); } catch { } }
            }

            return null;
        }

        // Find all occurrences of anchor (bounded). Uses ranges compatible with Word COM.
        internal static List<Hit> FindAllAnchorHits(Document doc, string anchor, int maxHits = 50)
        {
            var results = new List<Hit>();
            // An empty anchor gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(anchor)) return results;

            int docEnd;
            try { docEnd = doc.Content.End; }
            catch (COMException) { return results; }

            Range scan = null;
            try
            {
                // Scanning starts at the document beginning. Hits are therefore collected in
                // document order, and at most maxHits of the earliest are kept.
                scan = TryRange(doc, 0, docEnd);
                if (scan == null) return results;

                ConfigureFind(scan, anchor);

                // Each successful Execute shrinks scan to the hit, so its Start and End are the
                // hit's bounds.
                while (results.Count < maxHits && scan.Find.Execute()) // scan reflects the found hit
                {
                    results.Add(new Hit(scan.Start, scan.End));

                    // Move the scan window to just after the hit to avoid infinite loop
                    int nextStart = Math.Min(docEnd, scan.End + 1);
                    // The next search begins one character after the hit's end; e.g. a hit [40,47)
                    // resumes at 48. Reaching the document end stops the loop.
                    if (nextStart >= docEnd) break;
                    scan.SetRange(nextStart, docEnd);
                    // Find settings are applied again after SetRange, so the next Execute runs
                    // with the same text and options on the new range.
                    ConfigureFind(scan, anchor);
                }
            }
            catch (COMException) { }
            finally
            {
                if (scan != null) { try { Marshal.ReleaseComObject(scan); } catch { } }
            }

            // A COM failure during the scan keeps the hits gathered up to that point.
            return results;
        }

        // Main logic: choose (start anchor, end anchor) pair with SMALLEST span; tie-breaker picks the hit closest to model position.
        internal static (Hit start, Hit end)? ResolveBySmallestSpan(
            Document doc,
            string startAnchor,
            string endAnchor,
            int approxCharPos,
            int maxStartHits = 6,
            int maxAllowedSpan = 9000,
            int endMaxDistance = 8000 // cap how far we scan forward
        )
        {
            // Only the first maxStartHits start occurrences in document order are tried (six by
            // default), so later occurrences never enter the comparison.
            var starts = FindAllAnchorHits(doc, startAnchor, maxStartHits);
            if (starts.Count == 0) return null;

            (Hit start, Hit end)? best = null;
            int bestSpan = int.MaxValue;
            int bestTieDist = int.MaxValue;

            foreach (var st in starts)
            {
                // Only end forward from this start (avoid overlapping/backward pairs)
                var endRange = FindAnchorForward(doc, st.End, endAnchor, endMaxDistance);
                // For each start hit, the end is the first end-anchor match at or after that hit's
                // end. An end that begins before the start hit's end is discarded, so reversed or
                // overlapping pairs are never chosen.
                if (endRange == null || endRange.Start < st.End) continue;

                var en = new Hit(endRange.Start, endRange.End);
                // The span runs from the start hit's start to the end hit's end; e.g. a start at
                // [100,112) and an end at [340,352) give 252.
                int span = en.End - st.Start;

                // Pairs longer than maxAllowedSpan (9000 by default) are ignored.
                if (span > 0 && span <= maxAllowedSpan)
                {
                    // A strictly smaller span always wins, whatever its distance from the hint.
                    if (span < bestSpan)
                    {
                        best = (st, en);
                        bestSpan = span;
                        bestTieDist = Math.Abs(st.Start - approxCharPos);
                    }
                    else if (span == bestSpan)
                    {
                        // Equal spans are settled by the distance from the start hit to the hint;
                        // with approx 5000, a start at 4800 (distance 200) beats a start at 1200
                        // (distance 3800). On an exact tie the earlier start is kept.
                        int tie = Math.Abs(st.Start - approxCharPos);
                        if (tie < bestTieDist)
                        {
                            best = (st, en);
                            bestTieDist = tie;
                        }
                    }
                }
            }

            // Null when no start hit has a following end within the limit.
            return best;
        }

        public static void HighlightImportantTerms(
            Document doc,
            string inputText,
            ReviewResult review,
            WdColorIndex color = WdColorIndex.wdGray25)
        {
            // A missing result, a missing term list or an empty list does nothing.
            if (review?.Terms == null || review.Terms.Count == 0) return;

            int docLen = inputText?.Length ?? Math.Max(0, doc.Content.End - doc.Content.Start);
            foreach (var t in review.Terms)
            {

                // Terms whose SelfCheck flag is false are skipped without any search.
                if (!t.SelfCheck) continue; // skip “drifty” terms

                // Each term runs in its own try, so one failing term does not stop the rest. Only
                // OperationCanceledException ends the loop, and highlights already applied stay in
                // place.
                try
                {
                    double pos = t.PositionHint;
                    // The hint is clamped to [0,1] before scaling, as in GetSentenceRangeForTerm,
                    // so the same term resolves to the same place in both.
                    pos = pos < 0 ? 0 : (pos > 1 ? 1 : pos);
                    int approxCharPos = (int)Math.Round(pos * docLen);

                    if (t.ShortSpan || string.Equals(t.StartAnchor, t.EndAnchor, StringComparison.Ordinal))
                    {
                        // Single anchor: just highlight nearest occurrence’s sentence
                        var hit = FindAnchorNear(doc, t.StartAnchor, approxCharPos, 2000);
                        if (hit == null) continue;

                        var r = TryRange(doc, hit.Start, hit.End);
                        if (r == null) continue;

                        var s = ToSentenceRange(doc, r); // full sentence(s) only
                        // The highlight covers the whole expanded sentence range, not only the
                        // anchor text.
                        s.HighlightColorIndex = color;
                        continue;
                    }

                    // Smart pair resolution
                    var bestPair = ResolveBySmallestSpan(
                        doc,
                        t.StartAnchor,
                        t.EndAnchor,
                        approxCharPos);

                    // If no anchor pair fits, the term is highlighted by its start anchor alone,
                    // like a short term.
                    if (bestPair == null)
                    {
                        // fallback: start only
                        var hit = FindAnchorNear(doc, t.StartAnchor, approxCharPos, 2000);
                        if (hit == null) continue;
                        var r = TryRange(doc, hit.Start, hit.End);
                        if (r == null) continue;
                        var s = ToSentenceRange(doc, r);
                        s.HighlightColorIndex = color;
                        continue;
                    }

                    var (start, end) = bestPair.Value;
                    var span = TryRange(doc, start.Start, end.End);
                    if (span == null) continue;

                    var sen = ToSentenceRange(doc, span); // full sentence(s) only
                    // The pair is widened to whole sentences before coloring, so the text between
                    // and around the anchors is highlighted as well.
                    sen.HighlightColorIndex = color;
                }
                catch (COMException) { /* continue with next term */ }
                catch (OperationCanceledException) { /* user cancel */ return; }
                catch (Exception) { /* continue with next term */ }
            }
        }
        // Highlight a single important term (same search/expansion logic as HighlightImportantTerms)
        public static bool HighlightSingleTerm(
            Document doc,
            string inputText,
            ImportantTerm t,
            WdColorIndex color = WdColorIndex.wdGray25)
        {
            // Returns false instead of throwing for null inputs or any exception; true means a
            // highlight was applied.
            if (doc == null || t == null) return false;

            try
            {
                int docLen = inputText?.Length ?? Math.Max(0, doc.Content.End - doc.Content.Start);
                int approx = (int)Math.Round(Math.Max(0d, Math.Min(1d, t.PositionHint)) * docLen);

                // The search and expansion steps follow HighlightImportantTerms, except that
                // SelfCheck is not consulted.
                if (t.ShortSpan || string.Equals(t.StartAnchor, t.EndAnchor, StringComparison.Ordinal))
                {
                    var hit = FindAnchorNear(doc, t.StartAnchor, approx, 2000);
                    if (hit == null) return false;

                    var r = TryRange(doc, hit.Start, hit.End);
                    if (r == null) return false;

                    var s = ToSentenceRange(doc, r); // full sentence(s) only
                    s.HighlightColorIndex = color;
                    return true;
                }

                // Long span: pick smallest-span pair, tie-break by distance to model hint
                var pair = ResolveBySmallestSpan(doc, t.StartAnchor, t.EndAnchor, approx);
                if (pair == null)
                {
                    var hit = FindAnchorNear(doc, t.StartAnchor, approx, 2000);
                    if (hit == null) return false;

                    var r = TryRange(doc, hit.Start, hit.End);
                    if (r == null) return false;

                    var s = ToSentenceRange(doc, r);
                    s.HighlightColorIndex = color;
                    return true;
                }

                var (st, en) = pair.Value;
                var span = TryRange(doc, st.Start, en.End);
                if (span == null) return false;

                var sen = ToSentenceRange(doc, span);
                sen.HighlightColorIndex = color;
                return true;
            }
            catch (COMException) { return false; }
            catch (OperationCanceledException) { return false; }
            catch (Exception) { return false; }
        }

        // Split an anchor into word tokens (alphanumeric words only).
        private static List<string> WordTokens(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;

            var sb = new StringBuilder();
            // Any character that is not a letter or digit ends the current token and is dropped;
            // e.g. "These terms, only-apply" gives [These, terms, only, apply].
            foreach (char ch in s)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else
                {
                    if (sb.Length > 0)
                    {
                        list.Add(sb.ToString());
                        sb.Clear();
                    }
                }
            }
            if (sb.Length > 0) list.Add(sb.ToString());
            return list;
        }

        // Try to find a "concise" instance where the anchor tokens appear in order but only
        // with a bounded gap between them (e.g., "These terms" ... up to 30 chars ... "only apply to"
        // inside original "These terms, pursuant to section (a), only apply to …").
        private static readonly HashSet<string> CommonFirstTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "the","a","an","and","or","of","to","in","for","on","by","with","as","at","from",
    "section","article","clause","schedule","exhibit","appendix","annex"
};

        /// <summary>
        /// Matches an anchor whose words appear in order with short gaps, starting from its first
        /// distinctive word. The returned range starts at that word, not at the anchor's first
        /// word, and ends at the last word's end. Words of two characters or fewer, and those in
        /// CommonFirstTokens, are never used as the starting word. The callers in this class pass
        /// maxGapChars 80.
        /// </summary>
        private static Range FindByBoundedTokens(Document doc, Range scope, string anchor, int maxGapChars = 30, int maxFirstTokenHits = 120)
        {
            var toks = WordTokens(anchor);
            if (toks.Count == 0) return null;

            // Find the first distinctive token to start the sequence
            int startIdx = 0;
            // e.g. in "the Section 5 payment terms", "the" and "Section" are common and "5" is too
            // short, so the search starts from "payment" at index 3.
            while (startIdx < toks.Count && (toks[startIdx].Length <= 2 || CommonFirstTokens.Contains(toks[startIdx])))
                startIdx++;

            // An anchor made only of short or common words gives null.
            if (startIdx >= toks.Count) return null;

            string first = toks[startIdx];

            Range search = null;
            int scopeStart;
            int scopeEnd;
            try
            {
                scopeStart = scope.Start;
                scopeEnd = scope.End;
                // The search runs on a copy, so the caller's scope range is not narrowed by
                // Execute.
                search = scope.Duplicate;
            }
            catch (COMException) { return null; }

            try
            {
                // At most maxFirstTokenHits occurrences of the starting word are tried before the
                // search gives up.
                for (int iter = 0; iter < maxFirstTokenHits; iter++)
                {
                    // Find a candidate first token inside the current search window
                    int fs, fe;
                    try
                    {
                        ConfigureFind(search, first);
                        // Ensure whole word to avoid "under" inside "undermine"
                        search.Find.MatchWholeWord = true;

                        // Running out of starting-word occurrences ends the whole search with
                        // null.
                        if (!search.Find.Execute()) return null; // no more occurrences

                        fs = search.Start;
                        fe = search.End;
                    }
                    catch (COMException) { return null; }

                    // Attempt to confirm the sequence either backward from the first hit or forward within bounded window
                    // Strategy: scan backward tokens (toks[startIdx-k]) within a bounded window before fs;
                    //           scan forward tokens (toks[startIdx+1..]) within a bounded window after the current end.

                    // If first token is not the real first, we must also test preceding tokens before fs
                    bool okBackward = true;

                    // Check backwards first (e.g., ensure "These" appears before "terms")
                    int backHits = 0;
                    // Up to two distinctive words before the starting word are checked, nearest
                    // first. Each must occur somewhere in the window just before the candidate,
                    // independently of the order of the others. With maxGapChars 80 the window is
                    // 320 characters; with 30 it is 200, clipped at the scope start.
                    for (int k = startIdx - 1; k >= 0 && backHits < 2; k--)
                    {
                        string tok = toks[k];
                        if (tok.Length <= 2 || CommonFirstTokens.Contains(tok)) continue; // skip trivial/common words

                        backHits++;

                        int winStart = Math.Max(scopeStart, fs - Math.Max(200, maxGapChars * 4));
                        int winEnd = fs; // we search up to the first token’s start

                        Range wr = null;
                        try
                        {
                            wr = TryRange(doc, winStart, winEnd);
                            if (wr == null) { okBackward = false; break; }

                            // Searching backward here only decides whether any occurrence exists
                            // in [winStart, fs]; the position found is not used.
                            ConfigureFind(wr, tok, false); // search backward within this window
                            wr.Find.MatchWholeWord = true;

                            if (!wr.Find.Execute()) { okBackward = false; break; }
                        }
                        catch (COMException) { okBackward = false; break; }
                        finally
                        {
                            if (wr != null) { try { Marshal.ReleaseComObject(wr); } catch { } }
                        }
                    }
                    // A failed backward check discards this candidate, and the search restarts one
                    // character after it.
                    if (!okBackward)
                    {
                        // Advance search after this token hit
                        int advanceTo;
                        try { advanceTo = Math.Min(scopeEnd, search.End + 1); }
                        catch (COMException) { return null; }

                        // A candidate at the end of the scope leaves nothing to search, so the
                        // result is null.
                        if (advanceTo >= scopeEnd) return null;

                        try { search.SetRange(advanceTo, scopeEnd); }
                        catch (COMException) { return null; }

                        continue;
                    }



                    // Now walk forward from the first token, requiring each next token within bounded gaps
                    int curStart = fs;
                    int curEnd = fe;
                    bool okForward = true;

                    for (int k = startIdx + 1; k < toks.Count; k++)
                    {
                        // Each following word must be found entirely within max(10, maxGapChars)
                        // characters after the previous word's end; e.g. with 80 and "payment"
                        // ending at 510, "terms" must lie within [510,590].
                        int gapLimit = Math.Min(scopeEnd, curEnd + Math.Max(10, maxGapChars));
                        // The window is empty when the previous word already ends at the scope
                        // end, which fails the candidate.
                        if (gapLimit <= curEnd) { okForward = false; break; } // no room left

                        Range wr = null;
                        try
                        {
                            wr = TryRange(doc, curEnd, gapLimit);
                            if (wr == null) { okForward = false; break; }

                            ConfigureFind(wr, toks[k], true); // forward within window
                            wr.Find.MatchWholeWord = true;

                            if (!wr.Find.Execute()) { okForward = false; break; }

                            // advance current end; start remains at first token start
                            curEnd = wr.End;
                        }
                        catch (COMException) { okForward = false; break; }
                        finally
                        {
                            if (wr != null) { try { Marshal.ReleaseComObject(wr); } catch { } }
                        }
                    }

                    // When the starting word is the anchor's last distinctive word and nothing
                    // follows, the candidate alone is returned.
                    if (okForward)
                    {
                        // Full concise span found: start at first token start, end at last token end
                        return TryRange(doc, curStart, curEnd);
                    }

                    // Otherwise: advance search after this token hit and continue trying
                    int next;
                    try { next = Math.Min(scopeEnd, search.End + 1); }
                    catch (COMException) { return null; }

                    // After a failed forward walk the search resumes one character after the
                    // candidate; a candidate at the scope end gives null.
                    if (next >= scopeEnd) return null;

                    try { search.SetRange(next, scopeEnd); }
                    catch (COMException) { return null; }
                }

                return null;
            }
            finally
            {
                // The working copy is released on every exit path, including the returns inside
                // the loop.
                if (search != null) { try { Marshal.ReleaseComObject(search); } catch { } }
            }
        }



        // Word-level tracked diff of the span's live text against toText.
        // Deletes and inserts are planned in live-doc coordinates and applied right-to-left.
        public static void ApplyTrackedDiff(
            Document doc,
            Range originalSpan,
            string fromText,
            string toText   // tracked-diff (paragraph-aware; tables-safe)
        )
        {
            // CRLF and LF become CR, the text is cut on CR, and one trailing empty piece is
            // dropped; e.g. "a", CR, LF, "b", LF gives [a, b], and an empty string gives an empty
            // list.
            List<string> SplitParas(string text)
            {
                if (text == null) text = "";
                text = text.Replace("\r\n", "\r").Replace("\n", "\r");
                var parts = text.Split(new[] { '\r' }, StringSplitOptions.None).ToList();
                if (parts.Count > 0 && parts[parts.Count - 1].Length == 0)
                    parts.RemoveAt(parts.Count - 1);
                return parts;
            }

            if (fromText == null) fromText = "";
            if (toText == null) toText = "";

            // Literal backslash escapes in both texts become real characters before any
            // comparison.
            fromText = UnescapeIfLooksEscaped(fromText);
            toText = UnescapeIfLooksEscaped(toText);

            // Nothing happens when both texts are empty.
            if (fromText.Length == 0 && toText.Length == 0) return;

            var opId = Guid.NewGuid().ToString("N")[..8];
            TD($"[TD {opId}] ApplyTrackedDiff BEGIN");
            TD($"[TD {opId}] docTrack={SafeGet(() => doc.TrackRevisions.ToString(), "<err>")} prot={SafeGet(() => doc.ProtectionType.ToString(), "<err>")} {SelectionInfo(doc)}");
            TD($"[TD {opId}] originalSpan {RangeInfo(originalSpan)}");

            // All work uses the span with its list label skipped, so label text is neither read
            // nor edited.
            var r = ContentRangeExcludingListLabel(originalSpan);

            string liveText = "";
            try
            {
                liveText = r.Text ?? "";
            }
            catch (COMException ex)
            {
                TD($"[TD {opId}] reading r.Text failed HR=0x{ex.HResult:X8} {ex.Message}");
                // A failure to read the live text is rethrown; no edit has been made at that
                // point.
                throw;
            }

            // This is recorded before splitting because SplitParas drops the trailing empty piece,
            // and the rebuilt target must end the same way.
            bool toEndsWithPara = toText.EndsWith("\r") || toText.EndsWith("\n");
            var liveParas = SplitParas(liveText);
            var toParas = SplitParas(toText);

            // Keep a leading "...:" line of the live text as its own first paragraph
            if (liveParas.Count >= 2 && toParas.Count == liveParas.Count - 1)
            {
                // Applies only when the target has exactly one paragraph fewer than the live text,
                // and the first live paragraph, trimmed at its end, ends with a colon.
                string firstLive = (liveParas[0] ?? "").TrimEnd();
                if (firstLive.Length > 0 && firstLive.EndsWith(":", StringComparison.Ordinal) && toParas.Count > 0)
                {
                    // If p > 0, the first target paragraph is split around the heading; e.g. live
                    // ["Terms:", "A pays B."] and target ["Now Terms: A pays C."] give ["Terms:",
                    // "Now A pays C."]. If p < 0, the heading is put back in front. If p == 0, the
                    // paragraphs are left as they are.
                    int p = toParas[0].IndexOf(firstLive, StringComparison.Ordinal);
                    if (p > 0)
                    {
                        // The text before the heading and the text after it make the paragraph
                        // that follows it.
                        string remainder = (toParas[0].Substring(0, p).TrimEnd() + " " + toParas[0].Substring(p + firstLive.Length).TrimStart()).TrimEnd();
                        toParas[0] = firstLive;
                        if (!string.IsNullOrWhiteSpace(remainder)) toParas.Insert(1, remainder.TrimStart());
                    }
                    else if (p < 0)
                    {
                        toParas.Insert(0, firstLive);
                    }

                    // The target text is rebuilt whenever the colon case applies, p == 0 included,
                    // and gets its trailing CR back if the input had one.
                    toText = string.Join("\r", toParas);
                    if (toEndsWithPara) toText = toText + "\r";
                }
            }

            bool hasTable = false;
            try
            {
                // A table is assumed when the span or the label-free range reports tables, or when
                // the live text contains the cell marker character. Read errors leave it false.
                hasTable = originalSpan.Tables.Count > 0 || r.Tables.Count > 0 || liveText.IndexOf('\a') >= 0;
            }
            catch { }

            TD($"[TD {opId}] r {RangeInfo(r)} hasTable={hasTable} liveLen={liveText.Length} livePreview='{Esc(liveText, 180)}'");
            TD($"[TD {opId}] fromLen={fromText.Length} toLen={toText.Length} toPreview='{Esc(toText, 180)}'");

            // Each normalized text comes with an index map into its raw string. Below, liveMap
            // turns normalized live positions into offsets from r.Start, and toMap cuts slices of
            // the raw target.
            var (liveNorm, liveMap) = TextOps.NormalizeForWordDiffWithMap(liveText);
            var (fromNorm, _) = TextOps.NormalizeForWordDiffWithMap(fromText);
            var (toNorm, toMap) = TextOps.NormalizeForWordDiffWithMap(toText);

            TD($"[TD {opId}] norms live={liveNorm.Length} from={fromNorm.Length} to={toNorm.Length}");

            // Drift means that, after normalization, the document no longer holds the text the
            // edit was planned from.
            if (!string.Equals(liveNorm, fromNorm, StringComparison.Ordinal))
            {
                int diffAt = FirstDiffIndex(liveNorm, fromNorm);
                TD($"[TD {opId}] DRIFT liveNorm!=fromNorm firstDiff={diffAt}");
                if (diffAt >= 0)
                {
                    // Around the first difference, up to 60 characters starting 25 before it are
                    // taken from both texts. The length is limited by the shorter remainder, so
                    // neither Substring overruns.
                    int from = Math.Max(0, diffAt - 25);
                    int len = Math.Min(60, Math.Min(liveNorm.Length - from, fromNorm.Length - from));
                    TD($"[TD {opId}] liveNormAround='{Esc(liveNorm.Substring(from, len), 400)}'");
                    TD($"[TD {opId}] fromNormAround='{Esc(fromNorm.Substring(from, len), 400)}'");
                }

                // Outside tables, the whole label-free range is replaced in one tracked step
                // instead of diffing against stale text.
                if (!hasTable)
                {
                    TD($"[TD {opId}] DRIFT non-table fallback: atomic replace r.Text");
                    ToggleTrack(doc, true, out var prevT);
                    try
                    {
                        r.Text = toText;
                    }
                    finally
                    {
                        ToggleTrack(doc, prevT, out _);
                    }
                    TD($"[TD {opId}] ApplyTrackedDiff END (atomic replace)");
                    return;
                }

                TD($"[TD {opId}] DRIFT table: diff against liveNorm");
                // Inside a table the diff is taken against the live text, so the resulting
                // positions match the document even though fromText is stale.
                fromNorm = liveNorm;
            }

            // The ops compare word tokens; e.g. "the cat sat" to "the dog sat" gives Equal [the],
            // Delete [cat], Insert [dog] before old word 2, and Equal [sat].
            var (ops, oldIx, newIx) = WordDiff.Compute(fromNorm, toNorm);
            TD($"[TD {opId}] diffOps={ops.Count} oldWords={oldIx.Count} newWords={newIx.Count}");

            var deletes = new List<(int s, int e)>();
            var inserts = new List<(int at, string text)>();

            foreach (var op in ops)
            {
                switch (op.Kind)
                {
                    case WordDiff.OpKind.Delete:
                        {
                            // At this point fromNorm equals liveNorm, so old-text spans are live
                            // normalized positions and map straight into the document; e.g.
                            // deleting "cat" gives (4,7), and each end is moved to r.Start plus
                            // its mapped raw offset.
                            var (ds, de) = WordDiff.OldCharSpanForDelete(op, oldIx);
                            if (ds >= 0 && de > ds)
                                deletes.Add((LiveToDoc(ds), LiveToDoc(de)));
                            break;
                        }
                    case WordDiff.OpKind.Insert:
                        {
                            int oldAt;
                            // The insert point is the start of the old word the insert comes
                            // before. An insert at the beginning uses 0, and one after the last
                            // old word uses that word's end. In the cat example old word 2 is
                            // "sat", so the point is 8.
                            if (op.OldWordStart <= 0) oldAt = 0;
                            else if (op.OldWordStart >= oldIx.Count) oldAt = oldIx.Count > 0 ? oldIx[oldIx.Count - 1].e : 0;
                            else oldAt = oldIx[op.OldWordStart].s;

                            var (ns, ne) = WordDiff.NewCharSpanForInsert(op, newIx);
                            // The inserted text is sliced from the raw target, so its own
                            // characters and spacing are kept rather than the normalized form.
                            if (ns >= 0 && ne > ns)
                                inserts.Add((LiveToDoc(oldAt), ToSlice(ns, ne)));
                            break;
                        }
                }
            }

            TD($"[TD {opId}] deletes={deletes.Count} inserts={inserts.Count}");

            // kind: 0 = delete, 1 = insert
            var plan = new List<(int pos, int kind, int s, int e, string text)>();
            // Deletes and inserts go into one plan keyed by document position; for a delete, pos
            // is its start.
            foreach (var del in deletes) plan.Add((del.s, 0, del.s, del.e, ""));
            foreach (var add in inserts) plan.Add((add.at, 1, add.at, add.at, add.text));

            // The plan is sorted from high position to low, so each edit shifts only text after
            // positions already processed. At equal positions a delete (kind 0) runs before an
            // insert (kind 1); e.g. steps at 130, 130 and 95 run as DEL 130, INS 130, then the
            // step at 95.
            plan.Sort((a, b) =>
            {
                int cmp = b.pos.CompareTo(a.pos);
                if (cmp != 0) return cmp;
                return a.kind.CompareTo(b.kind);
            });

            TD($"[TD {opId}] planSteps={plan.Count} (right-to-left)");

            // These are positions where a delete begins or ends. An insert at such a position
            // ignores the neighbour on that side, because that character is being removed.
            var deleteStarts = new HashSet<int>(deletes.Select(d => d.s));
            var deleteEnds = new HashSet<int>(deletes.Select(d => d.e));

            // Used by the spacing rules: a word may start with a letter or digit, and may also end
            // with an apostrophe.
            bool StartsWordish(char ch) => char.IsLetterOrDigit(ch);
            bool EndsWordish(char ch) => char.IsLetterOrDigit(ch) || ch == '\'' || ch == '\u2019';
            // Punctuation after which a following word needs a space.
            bool NeedsSpaceAfter(char ch) => ch == '.' || ch == '!' || ch == '?' || ch == ';' || ch == ':' || ch == ',';

            string SafeGet(Func<string> f, string fallback)
            {
                try { return f(); } catch { return fallback; }
            }

            bool IsClosingPunct(char ch) => ch == ')' || ch == ']' || ch == '}';

            // Map a normalized live-text index to a doc position
            int LiveToDoc(int normIndex)
            {
                // The index is clamped into the map, and an empty map sends everything to r.Start;
                // e.g. with r.Start 500 and liveMap[7] = 9, index 7 becomes 509.
                if (normIndex < 0) normIndex = 0;
                if (liveMap.Length == 0) return r.Start;
                if (normIndex > liveMap.Length - 1) normIndex = liveMap.Length - 1;
                return r.Start + liveMap[normIndex];
            }

            // Slice the raw toText for a normalized [start,end) span
            string ToSlice(int normStart, int normEnd)
            {
                // Both ends are clamped into the map and a reversed span becomes empty. The raw
                // end is capped at the target length, and an empty map gives an empty string.
                if (toMap.Length == 0) return "";
                if (normStart < 0) normStart = 0;
                if (normEnd < normStart) normEnd = normStart;
                if (normStart > toMap.Length - 1) normStart = toMap.Length - 1;
                if (normEnd > toMap.Length - 1) normEnd = toMap.Length - 1;

                int rawStart = toMap[normStart];
                int rawEnd = toMap[normEnd];
                if (rawEnd < rawStart) rawEnd = rawStart;
                if (rawStart < 0) rawStart = 0;
                if (rawEnd > toText.Length) rawEnd = toText.Length;
                return toText.Substring(rawStart, rawEnd - rawStart);
            }

            // Last editable position of the paragraph containing pos (before EOP / cell marker)
            int ParaEndExclusive(int pos)
            {
                // For the paragraph at pos, the end excludes its paragraph mark, or two characters
                // when the last one is the cell marker; e.g. a paragraph [200,240) gives 239, or
                // 238 when character 239 is the cell marker.
                var para = doc.Range(pos, pos).Paragraphs[1].Range;
                int end = Math.Max(para.Start, para.End - 1);
                try
                {
                    if (para.End - 1 >= para.Start)
                    {
                        if (doc.Range(para.End - 1, para.End).Text == "\a")
                            end = Math.Max(para.Start, para.End - 2);
                    }
                }
                catch { }
                return end;
            }

            char PrevNonSpace(int pos, int minPos)
            {
                // Walks left from pos−1 down to minPos one character at a time and returns the
                // first character that is not space-like. It returns NUL when there is none, on
                // empty text, or on a COM error.
                for (int i = Math.Max(minPos, pos - 1); i >= minPos; i--)
                {
                    try
                    {
                        string t = doc.Range(i, i + 1).Text;
                        if (string.IsNullOrEmpty(t)) break;
                        if (!IsSpaceLike(t[0])) return t[0];
                    }
                    catch (COMException) { return '\0'; }
                }
                return '\0';
            }

            char NextNonSpace(int pos, int maxPosExclusive)
            {
                // Walks right from pos up to maxPosExclusive. It returns the first character that
                // is not space-like, or NUL.
                for (int i = Math.Min(maxPosExclusive, pos); i < maxPosExclusive; i++)
                {
                    try
                    {
                        string t = doc.Range(i, i + 1).Text;
                        if (string.IsNullOrEmpty(t)) break;
                        if (!IsSpaceLike(t[0])) return t[0];
                    }
                    catch (COMException) { return '\0'; }
                }
                return '\0';
            }

            char CharBefore(int pos, int minPos)
            {
                try
                {
                    // Returns NUL at or before minPos, so context never reaches outside the
                    // paragraph and the label-free range.
                    if (pos <= minPos) return '\0';
                    string t = doc.Range(pos - 1, pos).Text;
                    return string.IsNullOrEmpty(t) ? '\0' : t[0];
                }
                catch { return '\0'; }
            }

            char CharAt(int pos, int maxPosExclusive)
            {
                try
                {
                    // Returns NUL at or past maxPosExclusive, for the same reason as CharBefore.
                    if (pos >= maxPosExclusive) return '\0';
                    string t = doc.Range(pos, pos + 1).Text;
                    return string.IsNullOrEmpty(t) ? '\0' : t[0];
                }
                catch { return '\0'; }
            }

            // An empty plan leaves both the document and the tracking setting untouched.
            if (plan.Count == 0)
            {
                TD($"[TD {opId}] ApplyTrackedDiff END (no-op)");
                return;
            }

            // Tracking is forced on for every step, and the previous setting is restored in
            // finally even when a step throws.
            ToggleTrack(doc, true, out bool prevTrack);
            try
            {
                for (int k = 0; k < plan.Count; k++)
                {
                    var step = plan[k];
                    // Messages are built only for the first and last twelve steps or so.
                    if (k < 12 || k > plan.Count - 12)
                        TD($"[TD {opId}] step[{k}/{plan.Count}] kind={(step.kind == 0 ? "DEL" : "INS")} pos={step.pos} s={step.s} e={step.e} txt='{Esc(step.text, 180)}'");

                    if (step.kind == 0)
                    {
                        int ds = step.s;
                        // A delete is cut at its paragraph's editable end, so a paragraph mark or
                        // cell marker is never removed; e.g. a delete [300,420) inside a paragraph
                        // [280,350) removes only [300,349).
                        int paraEnd = ParaEndExclusive(ds);
                        int de = Math.Min(step.e, paraEnd);
                        if (de > ds)
                        {
                            try
                            {
                                TD($"[TD {opId}] DEL [{ds}-{de}] ctx='{PosContext(doc, ds, 25)}'");
                                doc.Range(ds, de).Delete();
                            }
                            catch (COMException ex)
                            {
                                TD($"[TD {opId}] DEL FAILED HR=0x{ex.HResult:X8} msg='{ex.Message}' ctx='{PosContext(doc, ds, 25)}'");
                                // A failed delete is rethrown after the steps before it have
                                // already been applied; tracking is still restored by the finally.
                                throw;
                            }
                        }
                    }
                    else
                    {
                        int rawAt = step.s;
                        int paraEnd = ParaEndExclusive(rawAt);
                        // The insert point is clamped into the label-free range and the
                        // paragraph's editable part; e.g. rawAt 480 with r at [100,460) and
                        // paraEnd 470 becomes 460.
                        int at = Math.Min(Math.Max(rawAt, r.Start), Math.Min(paraEnd, r.End));

                        int paraStart;
                        try
                        {
                            paraStart = doc.Range(at, at).Paragraphs[1].Range.Start;
                        }
                        catch
                        {
                            // If no paragraph can be read, the range start is used as the lower
                            // limit.
                            paraStart = r.Start;
                        }

                        // All context lookups stay inside both the label-free range and this
                        // paragraph.
                        int minPos = Math.Max(r.Start, paraStart);
                        int maxPos = Math.Min(r.End, paraEnd);
                        string ins = step.text ?? "";

                        // Closing punctuation attaches to the preceding word, not after a space
                        if (ins.Length > 0 && IsClosingPunct(ins[0]) && IsSpaceLike(CharBefore(at, minPos)) && at > minPos)
                            at--;

                        // before and after are the characters touching the insert point; prevChar
                        // and nextChar skip spaces to reach the nearest real neighbours.
                        char before = CharBefore(at, minPos);
                        char after = CharAt(at, maxPos);
                        char prevChar = PrevNonSpace(at, minPos);
                        char nextChar = NextNonSpace(at, maxPos);
                        // A side where a delete begins or ends gets NUL context, so
                        // AdjustInsertion and the spacing rules ignore text that is about to
                        // disappear.
                        char prevCtx = deleteEnds.Contains(at) ? '\0' : prevChar;
                        char nextCtx = deleteStarts.Contains(at) ? '\0' : nextChar;

                        // AdjustInsertion may drop a repeated leading punctuation mark, capitalize
                        // after a sentence end, or turn a final period into a comma before a
                        // lowercase word.
                        ins = AdjustInsertion(prevCtx, nextCtx, ins);

                        // An insert that ended up empty or whitespace only is skipped.
                        if (!string.IsNullOrWhiteSpace(ins))
                        {
                            bool spaceBefore = IsSpaceLike(before);
                            bool spaceAfter = IsSpaceLike(after);

                            // A space is added only when a word from the insert would otherwise
                            // run into a preceding letter, digit or sentence punctuation.
                            if (!spaceBefore && (char.IsLetterOrDigit(prevCtx) || NeedsSpaceAfter(prevCtx)) && StartsWordish(ins[0]) && !IsSpaceLike(ins[0]))
                                ins = " " + ins;

                            // e.g. inserting "dog" at "sat" in "the cat sat" (r at 0): before is a
                            // space, so nothing is prepended. after is 's', the last char 'g' is
                            // wordish and nextCtx is 's', so "dog " is inserted.
                            if (!spaceAfter && ins.Length > 0)
                            {
                                char last = ins[ins.Length - 1];
                                if (EndsWordish(last) || NeedsSpaceAfter(last))
                                {
                                    if (char.IsLetterOrDigit(nextCtx) && !IsSpaceLike(last))
                                        ins += " ";
                                }
                            }

                            try
                            {
                                TD($"[TD {opId}] INS at={at} rawAt={rawAt} paraEnd={paraEnd} txt='{Esc(ins, 180)}' ctx='{PosContext(doc, at, 25)}'");
                                // InsertAfter on a collapsed range at 'at' places the text at that
                                // position.
                                doc.Range(at, at).InsertAfter(ins);
                            }
                            catch (COMException ex)
                            {
                                TD($"[TD {opId}] INS FAILED HR=0x{ex.HResult:X8} msg='{ex.Message}' ctx='{PosContext(doc, at, 25)}'");
                                // A failed insert is rethrown, and tracking is restored by the
                                // finally.
                                throw;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The tracking setting read before the first step is put back.
                ToggleTrack(doc, prevTrack, out _);
                TD($"[TD {opId}] ApplyTrackedDiff END");
            }
        }

        /// <summary>
        /// This route aligns live paragraphs with target paragraphs by normalized text, then
        /// overwrites, deletes and inserts whole paragraphs, so each changed paragraph becomes one
        /// tracked replacement. fromText is only unescaped and checked for emptiness; the alignment
        /// reads the text from the document.
        /// </summary>
        public static void ApplyTrackedDiffLegacy(
    Document doc,
    Range originalSpan,
    string fromText,
    string toText   // tracked-diff (paragraph-aware; tables-safe)
)
        {
            if (fromText == null) fromText = "";
            if (toText == null) toText = "";

            fromText = UnescapeIfLooksEscaped(fromText);
            toText = UnescapeIfLooksEscaped(toText);

            if (fromText.Length == 0 && toText.Length == 0) return;

            var opId = Guid.NewGuid().ToString("N")[..8];
            // The span start is read before any edit and is used only when a paragraph must be
            // created in an empty list.
            int fixedStart = originalSpan.Start;
            TD($"[TD {opId}] ApplyTrackedDiffLegacy BEGIN");
            TD($"[TD {opId}] docTrack={SafeGet(() => doc.TrackRevisions.ToString(), "<err>")} prot={SafeGet(() => doc.ProtectionType.ToString(), "<err>")} {SelectionInfo(doc)}");
            TD($"[TD {opId}] originalSpan {RangeInfo(originalSpan)}");

            // Detect if any tables intersect this span
            bool hasTable = false;
            try
            {
                hasTable = originalSpan.Tables.Count > 0;
            }
            catch { }

            // Any table in the span switches to a single tracked replacement of the label-free
            // range.
            if (hasTable)
            {
                TD($"[TD {opId}] legacy: table detected -> atomic replace within content range");
                var r = ContentRangeExcludingListLabel(originalSpan);
                ToggleTrack(doc, true, out var prevT);
                try
                {
                    r.Text = toText;
                }
                finally
                {
                    ToggleTrack(doc, prevT, out _);
                }
                TD($"[TD {opId}] ApplyTrackedDiffLegacy END (table atomic)");
                return;
            }

            // 0) Collect intersecting paragraphs (robust against leading list label)
            var pars = CollectParagraphsIntersecting(doc, originalSpan);
            // When no paragraph is found, the span is also replaced in one tracked step.
            if (pars.Count == 0)
            {
                TD($"[TD {opId}] legacy: no paragraphs found -> atomic replace r.Text");
                var r = ContentRangeExcludingListLabel(originalSpan);
                ToggleTrack(doc, true, out var prevT);
                try
                {
                    r.Text = toText;
                }
                finally
                {
                    ToggleTrack(doc, prevT, out _);
                }
                TD($"[TD {opId}] ApplyTrackedDiffLegacy END (no paragraphs atomic)");
                return;
            }

            // 1) Snapshot live paragraphs (strip EOP + table marker) and normalize for alignment
            var liveTexts = pars.Select(p => ParaText(doc, p)).ToList();

            // Evaluates the getter and returns the fallback string on any exception.
            string SafeGet(Func<string> f, string fallback)
            {
                try { return f(); } catch { return fallback; }
            }

            // Split receiver blob into logical paragraphs (\r-delimited), drop trailing empty
            List<string> SplitToParagraphs(string text)
            {
                // A null target gives no paragraphs; otherwise it splits the same way as
                // SplitParas in ApplyTrackedDiff.
                if (text == null) return new List<string>();
                text = text.Replace("\r\n", "\r").Replace("\n", "\r");
                var parts = text.Split(new[] { '\r' }, StringSplitOptions.None).ToList();
                if (parts.Count > 0 && parts[parts.Count - 1].Length == 0)
                    parts.RemoveAt(parts.Count - 1);
                return parts;
            }

            string NormKey(string s)
            {
                // Whitespace runs, no-break spaces included, shrink to one space. Letters are
                // lowercased and the ends trimmed, while punctuation stays; e.g. "  The  Term"
                // followed by NBSP and "." becomes "the term .".
                if (string.IsNullOrEmpty(s)) return "";
                // collapse whitespace; casefold; keep punctuation so real edits remain edits
                var sb = new StringBuilder(s.Length);
                bool prevSpace = false;
                foreach (var ch in s)
                {
                    if (char.IsWhiteSpace(ch) || ch == '\u00A0')
                    {
                        if (!prevSpace) sb.Append(' ');
                        prevSpace = true;
                        continue;
                    }
                    sb.Append(char.ToLowerInvariant(ch));
                    prevSpace = false;
                }
                return sb.ToString().Trim();
            }

            // Collect unique paragraphs whose text intersects the given span.
            // Uses start/end paragraph anchors and walks forward; robust against COM indexing quirks.
            List<Paragraph> CollectParagraphsIntersecting(Document doc, Range span)
            {
                var list = new List<Paragraph>();

                int s = span.Start;
                // The end anchor uses End−1, so a span ending right after a paragraph mark does
                // not pull in the next paragraph; for an empty span both anchors are Start.
                int e = Math.Max(span.Start, span.End - 1);

                Paragraph pStart = doc.Range(s, s).Paragraphs[1];
                Paragraph pEnd = doc.Range(e, e).Paragraphs[1];

                int cur = pStart.Range.Start;
                int guard = 0;

                // Walks paragraph by paragraph from the first to the last and skips one already
                // added. At most 2000 steps are taken, and a paragraph whose end does not move
                // forward advances the cursor by one character.
                while (cur <= pEnd.Range.Start && guard++ < 2000)
                {
                    var p = doc.Range(cur, cur).Paragraphs[1];
                    if (list.Count == 0 || p.Range.Start != list[list.Count - 1].Range.Start)
                        list.Add(p);

                    int next = p.Range.End;
                    if (next <= cur) next = cur + 1;
                    cur = next;
                }

                // The end paragraph is appended if the walk stopped before reaching it.
                if (list.Count == 0 || list[list.Count - 1].Range.Start != pEnd.Range.Start)
                    list.Add(pEnd);

                return list;
            }

            // Set paragraph text WITHOUT deleting its paragraph mark (prevents breaking table structure).
            void SetParaEditableText(Document doc, Paragraph p, string text)
            {
                if (text == null) text = "";
                // Only the editable part is replaced (no list label, paragraph mark or cell
                // marker), so the paragraph keeps its mark and its place in any table.
                var r = ParaEditableRange(doc, p);
                var cur = "";
                try { cur = r.Text ?? ""; } catch { }

                // Text that is already equal is left alone, so no tracked revision is made for it.
                if (cur == text) return;

                r.Text = text;
            }

            // Delete an entire paragraph (including its EOP), and drop from our list.
            void DeleteParagraph(List<Paragraph> list, int idx)
            {
                var p = list[idx];

                // If deleting the whole paragraph fails, its text is cleared instead. Either way
                // it leaves the list, so later indices shift down by one.
                try
                {
                    p.Range.Delete();
                }
                catch
                {
                    // fallback: clear text
                    try { p.Range.Text = ""; } catch { }
                }

                list.RemoveAt(idx);
            }

            // Insert a NEW paragraph mark at the correct place and fill it with text.
            // Newly inserted text keeps paragraph formatting of the paragraph IT is inserted into.
            void InsertParagraphAt(Document doc, List<Paragraph> list, int index, string text, int anchorPos)
            {
                if (text == null) text = "";

                // If list is empty, create one paragraph at anchorPos by inserting at range start.
                if (list.Count == 0)
                {

                    // With an empty list, a new paragraph is created at anchorPos and becomes the
                    // only entry.
                    doc.Range(anchorPos, anchorPos).InsertParagraphBefore();

                    // The paragraph read at the insertion position is taken to be the newly
                    // created one.
                    var p = doc.Range(anchorPos, anchorPos).Paragraphs[1];

                    SetParaEditableText(doc, p, text);

                    list.Insert(0, p);
                    return;
                }

                if (index <= 0)
                {
                    // For an index of 0 or below, the new paragraph goes before the first listed
                    // paragraph.
                    int refStart = list[0].Range.Start;
                    // Insert a new paragraph before the first paragraph.
                    doc.Range(refStart, refStart).InsertParagraphBefore();
                    var p = doc.Range(refStart, refStart).Paragraphs[1];

                    SetParaEditableText(doc, p, text);

                    list.Insert(0, p);
                    return;
                }

                if (index >= list.Count)
                {
                    // For an index past the end, the reference is the end of the last paragraph,
                    // where the next one starts, so the new paragraph follows the last listed one.
                    int refEnd = list[list.Count - 1].Range.End; // paragraph end including EOP
                    doc.Range(refEnd, refEnd).InsertParagraphBefore();
                    var p = doc.Range(refEnd, refEnd).Paragraphs[1];

                    SetParaEditableText(doc, p, text);

                    list.Add(p);
                    return;
                }

                // Insert before list[index]
                int refPos = list[index].Range.Start;
                // Otherwise a paragraph mark is inserted at the start of list[index]. The
                // paragraph found there is filled and placed at index, which moves the old entry
                // to index+1.
                doc.Range(refPos, refPos).InsertParagraphBefore();
                var newP = doc.Range(refPos, refPos).Paragraphs[1];

                SetParaEditableText(doc, newP, text);

                list.Insert(index, newP);
            }

            // 2) Receiver split
            var newTexts = SplitToParagraphs(toText);

            // Preserve the original first line's paragraph index/style by attaching any label-prefix
            // (e.g., "(a)  Confidential Information.") to the FIRST paragraph rather than inserting
            // a new paragraph before it. This keeps list label numbering stable in generated docs.
            if (liveTexts.Count >= 2 && newTexts.Count == liveTexts.Count - 1)
            {
                // Same colon-heading rule as in ApplyTrackedDiff: with one target paragraph fewer
                // than live paragraphs and a first live paragraph ending in a colon, the heading
                // is kept as the first paragraph.
                string firstLive = (liveTexts[0] ?? "").TrimEnd();
                if (firstLive.Length > 0 && firstLive.EndsWith(":", StringComparison.Ordinal))
                {
                    if (newTexts.Count > 0)
                    {
                        int p = newTexts[0].IndexOf(firstLive, StringComparison.Ordinal);
                        if (p > 0)
                        {
                            // The text before the heading and the text after it make the
                            // paragraph that follows it.
                            string remainder = (newTexts[0].Substring(0, p).TrimEnd() + " " + newTexts[0].Substring(p + firstLive.Length).TrimStart()).TrimEnd();
                            newTexts[0] = firstLive;
                            if (!string.IsNullOrWhiteSpace(remainder)) newTexts.Insert(1, remainder.TrimStart());
                        }
                        else if (p < 0)
                        {
                            newTexts.Insert(0, firstLive);
                        }
                    }
                    else
                    {
                        newTexts.Insert(0, firstLive);
                    }
                }
            }

            TD($"[TD {opId}] legacy blocks liveParas={liveTexts.Count} toParas={newTexts.Count}");
            // 3) Normalize for diffing and compute LCS alignment
            var liveNorm = liveTexts.Select(NormKey).ToList();
            var newNorm = newTexts.Select(NormKey).ToList();

            // Returns matched (live, target) index pairs in increasing order; e.g. live keys
            // [a,b,c,d] and target keys [a,x,d] give (0,0) and (3,2).
            var matches = LcsPairs(liveNorm, newNorm);

            // 4) Segment matches into "blocks" of changes between anchors
            // Represent as (liveStart, newStart) anchor points; blocks are between anchors.
            // Convert it to anchors + blocks.

            // Anchors are match positions plus sentinels
            var anchors = new List<(int a, int b)>();
            // The sentinels (-1,-1) and (liveCount,newCount) turn the stretches before the first
            // match and after the last match into ordinary blocks.
            anchors.Add((-1, -1));
            foreach (var m in matches) anchors.Add(m);
            anchors.Add((liveTexts.Count, newTexts.Count)); // end sentinel

            // We will process blocks in descending order to avoid index shifting issues.
            ToggleTrack(doc, true, out bool prevTrack);
            try
            {
                // Apply blocks from the end backwards
                for (int k = anchors.Count - 2; k >= 0; k--)
                {
                    // Blocks run from last to first, so deleting or inserting paragraphs in one
                    // block shifts only pars entries after it, and earlier blocks keep valid
                    // indices.
                    var (a0, b0) = anchors[k];
                    var (a1, b1) = anchors[k + 1];

                    // Block is paragraphs strictly between anchor positions
                    int aStart = a0 + 1;
                    int aEnd = a1;      // exclusive
                    int bStart = b0 + 1;
                    int bEnd = b1;      // exclusive

                    // e.g. anchors (0,0) and (3,2) give live paragraphs 1..2 and target paragraph
                    // 1. Overlap 1 overwrites live 1 with target 1, and live 2 is deleted.
                    int liveCount = Math.Max(0, aEnd - aStart);
                    int newCount = Math.Max(0, bEnd - bStart);

                    int overlap = Math.Min(liveCount, newCount);

                    // Phase 1: in-place edits for overlapping part
                    for (int t = 0; t < overlap; t++)
                    {
                        int li = aStart + t;
                        int nj = bStart + t;

                        // Out-of-range indices are skipped rather than raising.
                        if (li < 0 || li >= pars.Count) continue;
                        if (nj < 0 || nj >= newTexts.Count) continue;

                        SetParaEditableText(doc, pars[li], newTexts[nj]);
                    }

                    // Phase 2: delete leftover live paragraphs (entire paragraph deletion)
                    // Delete from end to start so indices remain valid.
                    for (int li = aEnd - 1; li >= aStart + overlap; li--)
                    {
                        // Deleting from the highest index down keeps the lower indices of this
                        // block valid.
                        if (li < 0 || li >= pars.Count) continue;
                        DeleteParagraph(pars, li);
                    }

                    // Phase 3: insert leftover new paragraphs
                    // Insert from end to start at correct place.
                    int insertCount = Math.Max(0, bEnd - bStart - overlap);
                    if (insertCount > 0)
                    {
                        // Insert point is before live paragraph currently at aStart+overlap (if any),
                        // else before anchor a1 paragraph.
                        int baseIndex = aStart + overlap;

                        // Insert highest index first so lower insertion positions stay meaningful
                        for (int t = insertCount - 1; t >= 0; t--)
                        {
                            // Inserting at the same baseIndex from the last extra paragraph to the
                            // first leaves them in target order; for two extras, target b+1 goes
                            // in first and target b then lands before it.
                            int nj = bStart + overlap + t;
                            if (nj < 0 || nj >= newTexts.Count) continue;

                            // fixedStart matters only if pars has become empty by this point.
                            InsertParagraphAt(doc, pars, baseIndex, newTexts[nj], anchorPos: fixedStart);
                        }
                    }
                }

                // Safety: if tails mismatched due to any earlier drift, do a final clamp
                // (rare, but keeps list aligned in case counts differ)
                {
                    // This final pass makes pars match the target list one to one. Overlapping
                    // entries are overwritten, though unchanged ones are skipped inside
                    // SetParaEditableText; extra paragraphs are then deleted from the end and
                    // missing ones appended.
                    int finalLen = Math.Min(pars.Count, newTexts.Count);

                    // 1) First overwrite overlapping region safely
                    for (int i = 0; i < finalLen; i++)
                    {
                        SetParaEditableText(doc, pars[i], newTexts[i]);
                    }

                    // 2) Then delete leftovers from END (no index walking)
                    while (pars.Count > newTexts.Count)
                    {
                        DeleteParagraph(pars, pars.Count - 1);
                    }

                    // 3) Then insert missing tails from END using InsertParagraphAt
                    while (pars.Count < newTexts.Count)
                    {
                        InsertParagraphAt(doc, pars, pars.Count, newTexts[pars.Count], anchorPos: fixedStart);
                    }
                }
            }
            finally
            {
                // The tracking setting read before the blocks ran is put back.
                ToggleTrack(doc, prevTrack, out _);
                TD($"[TD {opId}] ApplyTrackedDiffLegacy END");
            }
        }

        // Returns a copy of 'span' with leading list label characters skipped (based on paragraph listString).
        private static Range ContentRangeExcludingListLabel(Range span)
        {
            // Works on a duplicate, so the caller's range does not move.
            var r = span.Duplicate;

            int oldS = 0, oldE = 0;
            try { oldS = r.Start; oldE = r.End; } catch { }

            // Any COM error inside this block leaves the duplicate as it was.
            try
            {
                // Only the first paragraph of the span is examined, so labels of later paragraphs
                // stay inside the range.
                var para = r.Paragraphs[1];
                var paraRange = para.Range.Duplicate;

                var listFormat = para.Range.ListFormat;
                // Paragraphs without numbering leave the range unchanged.
                if (listFormat != null && listFormat.ListType != WdListType.wdListNoNumbering)
                {
                    // we only use listString length
                    string listString = listFormat?.ListString ?? string.Empty;

                    TD($"[TD][List] label='{Esc(listString, 50)}' paraStart={paraRange.Start} paraEnd={paraRange.End} paraText='{Esc(paraRange.Text, 180)}'");

                    if (listString.Length > 0)
                    {
                        // Peek at actual paragraph text to see whether it starts with the label
                        string paraText = paraRange.Text;
                        int shift = 0;

                        // The start moves only if the paragraph text literally begins with the
                        // label text; e.g. label "(a)" followed by a tab gives a shift of 4. Then
                        // one tab or space after the label is skipped.
                        if (paraText.StartsWith(listString, StringComparison.Ordinal))
                        {
                            shift += listString.Length;

                            // Account for tab or space right after label
                            if (shift < paraText.Length)
                            {
                                if (paraText[shift] == '\t' || paraText[shift] == ' ') shift++;
                            }

                            // Also handle common punctuation sequences that appear after labels
                            // (e.g., "(a)" + " " or "1." + " " patterns)
                            if (shift < paraText.Length && shift > 0)
                            {
                                if (paraText[shift - 1] == ')' || paraText[shift - 1] == '.')
                                {
                                    if (paraText[shift] == ' ') shift++;
                                }
                            }

                            paraRange.Start = paraRange.Start + shift;

                            TD($"[TD][List] shiftedStartBy={shift} newPrStart={paraRange.Start}");
                        }
                    }

                    // The new start is clamped between the old start and the end, so it never
                    // moves left and the range never inverts.
                    r.Start = Math.Min(Math.Max(r.Start, paraRange.Start), r.End);
                }
            }
            catch
            {
                // ignore and return original r
            }

            try
            {
                if (r.Start != oldS || r.End != oldE)
                    TD($"[TD][List] ContentRangeExcludingListLabel changed {oldS}-{oldE} -> {r.Start}-{r.End}");
            }
            catch { }

            return r;
        }



        private static void ToggleTrack(Document doc, bool enable, out bool previous)
        {
            // Reports the earlier state through previous and writes only on a change, so callers
            // can pass previous back later to restore it.
            previous = doc.TrackRevisions;
            if (previous != enable) doc.TrackRevisions = enable;
        }

        // Adjust beginning/end punctuation to match surrounding context
        // for insertions. Make inserted text look/feel like a single tracked edit.
        private static string AdjustInsertion(char prev, char next, string toInsert)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(toInsert)) return toInsert;

            bool IsSentenceEnd(char c) => c == '.' || c == '!' || c == '?';
            bool IsInSentencePunct(char c) => c == ',' || c == ';' || c == ':';

            // 0) If we're inserting right ON a comma/semicolon/colon/period AND the inserted text
            //    ALSO starts with in-sentence punctuation, drop ONE + a following space,
            //    to avoid "skills,, proficiency" or "skills, , proficiency".
            if (toInsert.Length > 0)
            {
                // e.g. after a ',' the insert ", proficiency" becomes "proficiency". Only one mark
                // and one following space are dropped.
                if (IsInSentencePunct(toInsert[0]) || toInsert[0] == '.')
                {
                    if (IsInSentencePunct(prev) || prev == '.')
                    {
                        int drop = 1;
                        if (drop < toInsert.Length && toInsert[drop] == ' ') drop++;
                        toInsert = toInsert.Substring(drop);
                    }
                }
            }

            // 1) If we're inserting *after a full stop* (".", "!", "?"),
            //    then capitalize the first letter of the inserted text.
            if (IsSentenceEnd(prev))
            {
                // find first letter
                var chars = toInsert.ToCharArray();
                // After '.', '!' or '?', the first letter is uppercased if it is lowercase, and
                // characters before it stay as they are; e.g. "the fee" becomes "The fee".
                for (int i = 0; i < chars.Length; i++)
                {
                    if (char.IsLetter(chars[i]))
                    {
                        if (char.IsLower(chars[i]))
                        {
                            chars[i] = char.ToUpperInvariant(chars[i]);
                        }
                        break;
                    }
                }
                toInsert = new string(chars);
            }

            // 2) If we're inserting *before a lowercase letter* (i.e., mid-sentence),
            //    and the inserted text ends with a full stop ".",
            //    then downgrade that ending punctuation to a comma ",".
            if (toInsert.Length > 0
                && toInsert[toInsert.Length - 1] == '.'
                && next != '\0'
                && char.IsLetter(next)
                && char.IsLower(next))
            {
                // e.g. "it ends." inserted before "which" becomes "it ends,". A NUL next, meaning
                // no context, never triggers this.
                toInsert = toInsert.Substring(0, toInsert.Length - 1) + ",";
            }

            return toInsert;
        }

        // ---------- helpers ----------
        public static void ScrollToRange(Document doc, Range rng, bool select = true)
        {
            // Null inputs do nothing.
            if (doc == null || rng == null) return;

            if (select) rng.Select();

            var win = doc.Application.ActiveWindow;

            object arg = rng;             // passed by value, not as a ref
            object wdTrue = true;
            // true is passed as ScrollIntoView's Start argument.
            win.ScrollIntoView(arg, ref wdTrue);
        }

        // --- Safe Range helpers (prevent 0x800A1439 / -2146823879) -------------------

        private static (int start, int end) NormalizeSpan(Document doc, int start, int end)
        {
            int docStart;
            int docEnd;
            try
            {
                // The content bounds are the clamp limits for both ends.
                docStart = doc.Content.Start;
                docEnd = doc.Content.End;
            }
            catch
            {
                // If doc is weird/empty, just clamp negatives and return a tiny valid range.
                if (start < 0) start = 0;
                // When the bounds cannot be read, only negatives are clamped, and the end is kept
                // at or after the start.
                if (end < 0) end = 0;
                if (end < start) end = start;
                return (start, end);
            }

            // Clamp to [docStart, docEnd]
            if (start < docStart) start = docStart;
            if (end < docStart) end = docStart;
            if (start > docEnd) start = docEnd;
            if (end > docEnd) end = docEnd;

            // e.g. with content [0,500], (-5,900) gives (0,500) and (600,300) gives (500,500).
            if (end < start) end = start;
            return (start, end);
        }

        private static Range TryRange(Document doc, int start, int end)
        {
            try
            {
                // Positions are clamped first, so null comes only from a COM failure inside Word.
                var (s, e) = NormalizeSpan(doc, start, end);
                return doc.Range(s, e);
            }
            catch (COMException)
            {
                return null;
            }
        }

        private static string UnescapeIfLooksEscaped(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;

            // Only touch if it *looks* escaped
            if (!(s.Contains("\\r") || s.Contains("\\n") || s.Contains("\\t") || s.Contains("\\u")))
                return s;

            var sb = new System.Text.StringBuilder(s.Length);

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];

                    // handle \r\n
                    if (n == 'r' && i + 3 < s.Length && s[i + 2] == '\\' && s[i + 3] == 'n')
                    {
                        // The four-character sequence backslash, r, backslash, n becomes a single
                        // CR.
                        sb.Append('\r');
                        i += 3;
                        continue;
                    }

                    if (n == 'r') { sb.Append('\r'); i++; continue; }
                    // A literal backslash-n also becomes CR, Word's paragraph mark, so escaped
                    // line breaks turn into paragraphs.
                    if (n == 'n') { sb.Append('\r'); i++; continue; } // IMPORTANT: token boundary
                    if (n == 't') { sb.Append('\t'); i++; continue; }

                    // \uXXXX
                    if (n == 'u' && i + 5 < s.Length &&
                        IsHex(s[i + 2]) && IsHex(s[i + 3]) && IsHex(s[i + 4]) && IsHex(s[i + 5]))
                    {
                        // Four hex digits always give a value of at most 0xFFFF. Each is appended
                        // as one UTF-16 unit, so the two halves of an escaped surrogate pair join.
                        int code = Convert.ToInt32(s.Substring(i + 2, 4), 16);
                        sb.Append((char)code);
                        i += 5;
                        continue;
                    }

                    // backslash-escape stripping
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                    // An escaped backslash or quote loses its escaping backslash; any other
                    // backslash is copied unchanged.
                    if (n == '"') { sb.Append('"'); i++; continue; }
                }

                sb.Append(c);
            }

            static bool IsHex(char x) =>
                (x >= '0' && x <= '9') ||
                (x >= 'a' && x <= 'f') ||
                (x >= 'A' && x <= 'F');

            return sb.ToString();
        }



        // ===================== DEBUG HELPERS =====================
        static void TD(string msg)
        {
        }

        static string Esc(string s, int max = 180)
        {
            // Null shows as a marker. CR, cell marker, tab and LF appear as backslash escapes, and
            // text longer than max is cut and ends with an ellipsis.
            if (s == null) return "<null>";
            s = s.Replace("\r", "\\r").Replace("\a", "\\a").Replace("\t", "\\t").Replace("\n", "\\n");
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        static string RangeInfo(Range r)
        {
            // Any failure reading the range returns a fixed error string instead of throwing.
            try { return $"[{r.Start}-{r.End}] len={r.End - r.Start} story={r.StoryType}"; }
            catch { return "<range-info-error>"; }
        }

        static string PosContext(Document doc, int pos, int radius = 25)
        {
            try
            {
                // Takes the text within radius characters on each side of pos, clipped to the
                // content bounds.
                int s = Math.Max(doc.Content.Start, pos - radius);
                int e = Math.Min(doc.Content.End, pos + radius);
                return Esc(doc.Range(s, e).Text ?? "", 500);
            }
            catch { return "<ctx-error>"; }
        }

        static int FirstDiffIndex(string a, string b)
        {
            // e.g. "abc" and "abd" give 2, and "ab" and "abc" give 2 (the shorter length). Equal
            // strings, or a null, give -1.
            if (a == null || b == null) return -1;
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i])
                    return i;

            if (a.Length != b.Length) return n;
            return -1;
        }

        static string SelectionInfo(Document doc)
        {
            try
            {
                // Missing or unreadable selections return marker strings instead of throwing.
                var sel = doc.Application?.ActiveWindow?.Selection;
                if (sel == null) return "<no-selection>";
                return $"selType={sel.Type} sel=[{sel.Start}-{sel.End}]";
            }
            catch { return "<sel-error>"; }
        }

        // Whitespace-like characters in Word text (incl. NBSP and cell marker).
        internal static bool IsSpaceLike(char c)
        {
            // The no-break space and the cell marker count as space, so spacing and context checks
            // treat them like blanks.
            return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u00A0' || c == '\a';
        }

        // LCS over normalized paragraph keys; returns matched (aIdx, bIdx) pairs in order.
        internal static List<(int, int)> LcsPairs(IReadOnlyList<string> a, IReadOnlyList<string> b)
        {
            int n = a.Count;
            int m = b.Count;
            var dp = new int[n + 1, m + 1];

            // dp[i,j] holds the LCS length of a[i..] and b[j..] and is filled from the back.
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

            var pairs = new List<(int, int)>();
            int p = 0, q = 0;
            // The walk pairs equal keys. Otherwise it skips the side that keeps the longer
            // remaining LCS, and on a tie it skips in a. Keys are compared exactly.
            while (p < n && q < m)
            {
                if (a[p] == b[q])
                {
                    pairs.Add((p, q));
                    p++; q++;
                }
                else if (dp[p + 1, q] >= dp[p, q + 1])
                {
                    p++;
                }
                else
                {
                    q++;
                }
            }
            return pairs;
        }

        // Paragraph range without list label and without trailing EOP / cell marker.
        internal static Range ParaEditableRange(Document d, Paragraph p)
        {
            // Starts from the paragraph's label-free range.
            var r = ContentRangeExcludingListLabel(p.Range);
            int s = r.Start;
            int e = r.End;

            try
            {
                // Removes one trailing CR or cell marker, then one more cell marker if present;
                // e.g. paragraph text "Fee" plus CR yields "Fee".
                if (e > s)
                {
                    string last = d.Range(e - 1, e).Text;
                    if (last == "\r" || last == "\a") e--;
                }
                if (e > s)
                {
                    if (d.Range(e - 1, e).Text == "\a") e--;
                }
            }
            catch { }

            // The range never inverts, even when the label covers the whole paragraph.
            if (e < s) e = s;
            return d.Range(s, e);
        }

        internal static string ParaText(Document d, Paragraph p)
        {
            // Any failure gives an empty string, which NormKey also maps to an empty key.
            try { return ParaEditableRange(d, p).Text ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Document character positions [Start, End) copied from a found range, with no COM
        /// reference held.
        /// </summary>
        internal readonly struct Hit
        {
            public int Start { get; }
            public int End { get; }

            public Hit(int start, int end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// An LCS word diff whose ops carry word indices; TokenIndex maps those indices back to
        /// character spans in the texts that were compared.
        /// </summary>
        internal static class WordDiff
        {
            internal enum OpKind { Equal, Delete, Insert }

            /// <summary>
            /// Half-open word ranges in both texts. A Delete has an empty new range, and an Insert
            /// has an empty old range whose OldWordStart marks where the insert falls.
            /// </summary>
            internal readonly struct Op
            {
                public readonly OpKind Kind;
                // word-token range in OLD token array: [OldWordStart, OldWordEnd)
                public readonly int OldWordStart, OldWordEnd;
                // word-token range in NEW token array: [NewWordStart, NewWordEnd)
                public readonly int NewWordStart, NewWordEnd;

                public Op(OpKind kind, int oldStart, int oldEnd, int newStart, int newEnd)
                {
                    Kind = kind;
                    OldWordStart = oldStart;
                    OldWordEnd = oldEnd;
                    NewWordStart = newStart;
                    NewWordEnd = newEnd;
                }

                public override string ToString()
                    => $"{Kind} old[{OldWordStart},{OldWordEnd}) new[{NewWordStart},{NewWordEnd})";
            }

            // This is critical: store char spans of each token in the ORIGINAL string.
            // Example for: Eu -> EU
            // Words: ["Eu"] with char span (0,2)
            internal sealed class TokenIndex
            {
                // charSpans[i] corresponds to words[i]
                public readonly List<(int s, int e)> CharSpans;
                /// <summary>
                /// Holds the character span of each word in the tokenized string, in word order.
                /// </summary>
                public TokenIndex(List<(int s, int e)> charSpans) => CharSpans = charSpans;
                public int Count => CharSpans.Count;
                public (int s, int e) this[int i] => CharSpans[i];
            }

            // Aligns by WORDS, but returns word-token ranges so CALLERS can map to char spans.
            internal static (List<Op> ops, TokenIndex oldIx, TokenIndex newIx) Compute(string oldText, string newText)
            {
                // tokenize and keep char spans so we can reconstruct replacement substrings exactly
                var (aWords, aSpans) = Tokenize(oldText ?? "");
                var (bWords, bSpans) = Tokenize(newText ?? "");

                int n = aWords.Count, m = bWords.Count;

                // LCS dp
                var dp = new int[n + 1, m + 1];
                // dp[i,j] is the LCS length of old words from i and new words from j. Comparison
                // is exact and case-sensitive, so "Eu" against "EU" counts as a change.
                for (int i = n - 1; i >= 0; i--)
                    for (int j = m - 1; j >= 0; j--)
                        dp[i, j] = aWords[i] == bWords[j] ? 1 + dp[i + 1, j + 1] : Math.Max(dp[i + 1, j], dp[i, j + 1]);

                var ops = new List<Op>(n + m);
                int p = 0, q = 0;
                // On a tie a Delete is emitted before an Insert, so within a changed stretch
                // deletions come before insertions.
                while (p < n && q < m)
                {
                    if (aWords[p] == bWords[q])
                    {
                        ops.Add(new Op(OpKind.Equal, p, p + 1, q, q + 1));
                        p++; q++;
                    }
                    else if (dp[p + 1, q] >= dp[p, q + 1])
                    {
                        ops.Add(new Op(OpKind.Delete, p, p + 1, q, q)); // delete old word p
                        p++;
                    }
                    else
                    {
                        ops.Add(new Op(OpKind.Insert, p, p, q, q + 1)); // insert new word q
                        q++;
                    }
                }
                // Once one side is used up, the rest of the other becomes plain deletes or
                // inserts.
                while (p < n) { ops.Add(new Op(OpKind.Delete, p, p + 1, q, q)); p++; }
                while (q < m) { ops.Add(new Op(OpKind.Insert, p, p, q, q + 1)); q++; }

                // coalesce adjacent ops
                var merged = new List<Op>();
                if (ops.Count > 0)
                {
                    var cur = ops[0];
                    for (int k = 1; k < ops.Count; k++)
                    {
                        var nxt = ops[k];
                        // Consecutive ops of the same kind merge into one range; e.g. Delete [2,3)
                        // and Delete [3,4) become Delete [2,4). Ops of different kinds never
                        // merge.
                        if (nxt.Kind == cur.Kind && (cur.Kind == OpKind.Equal || cur.Kind == OpKind.Delete))
                        {
                            cur = new Op(cur.Kind, cur.OldWordStart, nxt.OldWordEnd, cur.NewWordStart, nxt.NewWordEnd);
                        }
                        else if (nxt.Kind == cur.Kind && cur.Kind == OpKind.Insert)
                        {
                            cur = new Op(cur.Kind, cur.OldWordStart, nxt.OldWordEnd, cur.NewWordStart, nxt.NewWordEnd);
                        }
                        else
                        {
                            merged.Add(cur);
                            cur = nxt;
                        }
                    }
                    merged.Add(cur);
                }

                return (merged, new TokenIndex(aSpans), new TokenIndex(bSpans));
            }

            // Convert a DELETE op into a CHAR span [start,end) in OLD text.
            internal static (int start, int end) OldCharSpanForDelete(Op op, TokenIndex oldIx)
            {
                // The span runs from the first deleted word's start to the last deleted word's
                // end, including whatever lies between them. Ops of the wrong kind or with
                // out-of-range indices give (-1,-1).
                if (op.Kind != OpKind.Delete) return (-1, -1);

                int w0 = op.OldWordStart;
                int w1 = op.OldWordEnd; // exclusive
                if (w0 < 0 || w1 <= w0 || w1 - 1 >= oldIx.Count) return (-1, -1);

                int s = oldIx[w0].s;
                int e = oldIx[w1 - 1].e;
                return (s, e);
            }

            // Convert an INSERT op into a CHAR span [start,end) in NEW text.
            internal static (int start, int end) NewCharSpanForInsert(Op op, TokenIndex newIx)
            {
                // Mirrors OldCharSpanForDelete on the new text; an invalid op gives (-1,-1).
                if (op.Kind != OpKind.Insert) return (-1, -1);

                int w0 = op.NewWordStart;
                int w1 = op.NewWordEnd; // exclusive
                if (w0 < 0 || w1 <= w0 || w1 - 1 >= newIx.Count) return (-1, -1);

                int s = newIx[w0].s;
                int e = newIx[w1 - 1].e;
                return (s, e);
            }

            // ---------------- tokenizer ----------------

            // Return (words, charSpans) so we can rebuild exact substrings.
            private static (List<string> words, List<(int s, int e)> spans) Tokenize(string s)
            {
                static bool IsCore(char ch) => char.IsLetterOrDigit(ch);
                // Apostrophes, hyphens and dashes join only between two letters or digits; "don't"
                // and "e-mail" stay one token, while "-5" yields "5" and "end-" yields "end".
                static bool IsJoiner(char ch)
                => ch == '\'' || ch == '’' || ch == '‘' || ch == 'ʼ'
                || ch == '-' || ch == '\u2010' || ch == '\u2011' || ch == '‒' || ch == '–' || ch == '—';

                // Each of these symbols becomes its own token, so "50%!" gives 50, % and !.
                static bool IsPunct(char ch)
                => ch == '.' || ch == ',' || ch == ';' || ch == ':' || ch == '!' || ch == '?'
                || ch == '(' || ch == ')' || ch == '[' || ch == ']' || ch == '{' || ch == '}'
                || ch == '"' || ch == '“' || ch == '”' || ch == '%' || ch == '$' || ch == '£' || ch == '€';

                static bool IsHex(char x) =>
                    (x >= '0' && x <= '9') ||
                    (x >= 'a' && x <= 'f') ||
                    (x >= 'A' && x <= 'F');

                // e.g. "Don't stop, 50%!" gives Don't (0,5), stop (6,10), "," (10,11), 50 (12,14),
                // % (14,15) and ! (15,16). Spaces produce no token, so a change in spacing alone
                // produces no ops.
                var words = new List<string>();
                var spans = new List<(int s, int e)>();

                if (string.IsNullOrEmpty(s)) return (words, spans);

                int i = 0;
                int n = s.Length;

                while (i < n)
                {
                    char ch = s[i];

                    // --- 1) word token (with internal joiners) ---
                    if (IsCore(ch))
                    {
                        int start = i++;

                        while (i < n)
                        {
                            char c = s[i];

                            if (IsCore(c))
                            {
                                i++;
                                continue;
                            }

                            // A joiner at the very end of the string ends the word.
                            if (IsJoiner(c) && i + 1 < n)
                            {
                                char prev = s[i - 1];
                                char next = s[i + 1];

                                // only join when surrounded by core chars
                                if (IsCore(prev) && IsCore(next))
                                {
                                    i++; // consume joiner
                                    continue;
                                }
                            }

                            break;
                        }

                        int end = i;
                        string tok = s.Substring(start, end - start);
                        words.Add(tok);
                        spans.Add((start, end));
                        continue;
                    }

                    // --- 2) punctuation token (each symbol as its own token) ---
                    if (IsPunct(ch))
                    {
                        words.Add(ch.ToString());
                        spans.Add((i, i + 1));
                        i++;
                        continue;
                    }

                    // --- 3) skip escaped whitespace/control sequences (\r \n \t \uXXXX) ---
                    if (ch == '\\' && i + 1 < n)
                    {
                        char nxt = s[i + 1];

                        // Literal escape sequences are skipped whole, so the letter after the
                        // backslash never becomes a word.
                        if (nxt == 'r' || nxt == 'n' || nxt == 't')
                        {
                            i += 2;
                            continue;
                        }

                        if (nxt == 'u' && i + 5 < n &&
                            IsHex(s[i + 2]) && IsHex(s[i + 3]) && IsHex(s[i + 4]) && IsHex(s[i + 5]))
                        {
                            i += 6;
                            continue;
                        }
                    }

                    // --- 4) skip everything else (including \r) ---
                    i++;
                }

                // Words and spans always have the same count, and index i in one matches index i
                // in the other.
                return (words, spans);
            }

        }
    }
}
