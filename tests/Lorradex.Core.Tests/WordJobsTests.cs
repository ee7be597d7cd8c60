/*
 * Exercises the core's Word jobs on in-memory Document objects built from \r-delimited text. The
 * jobs covered are locating a term's sentence from its anchors, highlighting and clearing,
 * rewriting a span as tracked changes by both diff paths, party labels, and picking the tightest
 * anchor pair. Helpers build terms with fixed defaults and locate them against the shared
 * Contract. Collapse squeezes runs of spaces so comparisons ignore spacing left by edits. Each
 * test builds its own Document, so no state carries between tests.
 */
using System.Text.RegularExpressions;
using Lorradex.Core;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace Lorradex.Core.Tests
{
    /// <summary>The core's Word jobs, run on documents made with the Word stand-in.</summary>
    public class WordJobsTests
    {
        /// <summary>
        /// Paragraphs end in \r alone, so offsets found in this string are used directly as
        /// Document positions.
        /// </summary>
        private const string Contract =
            "SERVICES AGREEMENT\r" +
            "This Agreement is made between Acme Ltd (the \"Supplier\") and Beta Inc (the \"Customer\").\r" +
            "The Supplier shall deliver the Goods within 30 days. The Customer shall pay each invoice within 14 days of receipt.\r" +
            "Either party may terminate this Agreement on written notice. The Supplier is not liable for indirect loss.\r" +
            "Signed by the parties.\r";

        // A "...:" heading paragraph, and a redraft that runs it into its clause.
        private const string Heading = "Payment terms:\rThe Customer shall pay within 14 days.\rSigned.\r";
        /// <summary>
        /// The redraft puts the heading text after a sentence. HeadingSplit is the expected
        /// document: the heading is still its own first paragraph, with both sentences after it.
        /// </summary>
        private const string HeadingMerged = "The Customer shall pay within 30 days. Payment terms: Interest runs on late sums.";
        private const string HeadingSplit = "Payment terms:\rThe Customer shall pay within 30 days. Interest runs on late sums.\rSigned.\r";

        /// <summary>
        /// Covers the heading and the clause paragraph and stops just before "Signed", so the last
        /// paragraph is outside the edit.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Range HeadingSpan(Document doc) => doc.Range(0, Heading.IndexOf("Signed", StringComparison.Ordinal));

        /// <summary>
        /// By default a term is self-checked with a 0.5 hint; callers vary only the anchors and
        /// flags.
        /// </summary>
        private static ImportantTerm Term(string start, string end, bool shortSpan = false, bool selfCheck = true, double hint = 0.5)
            => new("Term", start, end, shortSpan, "Why it matters.", selfCheck, hint);

        /// <summary>
        /// The ! means a miss surfaces as a NullReferenceException and fails the test.
        /// </summary>
        private static string Located(Document doc, ImportantTerm term)
            => WordHighlight.GetSentenceRangeForTerm(doc, Contract, term)!.Text.Trim();

        /// <summary>
        /// Only plain spaces are squeezed; \r is kept, so paragraph breaks still count in
        /// comparisons.
        /// </summary>
        private static string Collapse(string s) => Regex.Replace(s, @"[ ]+", " ");

        [Fact]
        public void GetSentenceRangeForTerm_LocatesSingleAnchorPairAndBoundedTokens()
        {
            var doc = new Document(Contract);

            Assert.Equal("The Customer shall pay each invoice within 14 days of receipt.",
                Located(doc, Term("pay each invoice", "pay each invoice", shortSpan: true)));
            Assert.Equal("Either party may terminate this Agreement on written notice.",
                Located(doc, Term("Either party may", "on written notice")));
            // Not verbatim in the text: found by its tokens in order with short gaps.
            Assert.Equal("The Supplier shall deliver the Goods within 30 days.",
                Located(doc, Term("deliver Goods within 30 days", "", shortSpan: true)));
            // None of the tokens occur in the text, so null comes back instead of a range.
            Assert.Null(WordHighlight.GetSentenceRangeForTerm(doc, Contract, Term("arbitration seat", "", shortSpan: true)));
        }

        [Fact]
        public void HighlightInWord_MarksSelfCheckedTermsAndClearHighlightsRemovesThem()
        {
            var doc = new Document(Contract);
            var review = new ReviewResult("contract", "Beta Inc — Customer", new List<ImportantTerm>
            {
                Term("pay each invoice", "pay each invoice", shortSpan: true),
                Term("is not liable", "indirect loss", selfCheck: false),
            });

            // Only the self-checked term is expected to be marked.
            CoreApp.HighlightInWord(doc, Contract, review);

            var pay = Contract.IndexOf("The Customer shall pay", StringComparison.Ordinal);
            var liable = Contract.IndexOf("The Supplier is not liable", StringComparison.Ordinal);
            // The 60-char window lies inside the 62-char payment sentence, and the 40-char window
            // inside the liability sentence, whose term failed its self-check.
            Assert.Equal(WdColorIndex.wdGray25, doc.Range(pay, pay + 60).HighlightColorIndex);
            Assert.Equal(WdColorIndex.wdAuto, doc.Range(liable, liable + 40).HighlightColorIndex);
            // Text before the payment sentence is left unmarked.
            Assert.Equal(WdColorIndex.wdAuto, doc.Range(0, pay).HighlightColorIndex);

            CoreApp.ClearHighlights(doc);

            Assert.Equal(WdColorIndex.wdAuto, doc.Content.HighlightColorIndex);
        }

        [Fact]
        public void ApplyTrackedDiff_RewritesTheSpanAsTrackedChanges()
        {
            var doc = new Document(Contract);
            var span = WordHighlight.GetSentenceRangeForTerm(doc, Contract, Term("pay each invoice", "pay each invoice", shortSpan: true))!;
            const string revised = "The Customer shall pay each undisputed invoice within 30 days of receipt.";

            // The located span's own text is passed as the old text; the rest of the contract must
            // come out unchanged.
            WordHighlight.ApplyTrackedDiff(doc, span, span.Text, revised);

            Assert.Equal(Collapse(Contract.Replace("The Customer shall pay each invoice within 14 days of receipt.", revised)),
                Collapse(doc.Content.Text));
            Assert.True(doc.Content.Revisions.Count > 0);
            // Revision tracking is off again after the edit, while the revisions it made remain.
            Assert.False(doc.TrackRevisions);

            // The heading keeps its own paragraph, and all the clause text follows it.
            doc = new Document(Heading);
            WordHighlight.ApplyTrackedDiff(doc, HeadingSpan(doc), HeadingSpan(doc).Text, HeadingMerged);

            // Collapse absorbs doubled spaces left where text moved.
            Assert.Equal(HeadingSplit, Collapse(doc.Content.Text));
        }

        [Fact]
        public void ApplyTrackedDiffLegacy_AddsAndRemovesParagraphs()
        {
            var doc = new Document(Contract);
            // Paragraphs is 1-based: 3 is the delivery and payment paragraph, 4 the termination
            // and liability one.
            var para3 = doc.Content.Paragraphs[3].Range.Text.TrimEnd('\r');
            var para4 = doc.Content.Paragraphs[4].Range.Text.TrimEnd('\r');
            var span = doc.Range(doc.Content.Paragraphs[3].Range.Start, doc.Content.Paragraphs[4].Range.End);
            // The new text inserts one paragraph between them, taking the contract from five
            // paragraphs to six.
            var added = para3 + "\rThe Customer shall keep the Goods insured.\r" + para4 + "\r";

            WordHighlight.ApplyTrackedDiffLegacy(doc, span, span.Text, added);

            Assert.Equal(Contract.Replace(para4, "The Customer shall keep the Goods insured.\r" + para4), doc.Content.Text);
            Assert.Equal(6, doc.Content.Paragraphs.Count);
            Assert.True(doc.Content.Revisions.Count > 0);
            Assert.False(doc.TrackRevisions);

            // Paragraphs 3 to 5 now include the inserted one; replacing them with the original two
            // restores Contract exactly.
            span = doc.Range(doc.Content.Paragraphs[3].Range.Start, doc.Content.Paragraphs[5].Range.End);
            WordHighlight.ApplyTrackedDiffLegacy(doc, span, span.Text, para3 + "\r" + para4);

            Assert.Equal(Contract, doc.Content.Text);
            Assert.False(doc.TrackRevisions);

            doc = new Document(Heading);
            // The legacy path is held to the same heading split as ApplyTrackedDiff.
            WordHighlight.ApplyTrackedDiffLegacy(doc, HeadingSpan(doc), HeadingSpan(doc).Text, HeadingMerged);

            Assert.Equal(HeadingSplit, Collapse(doc.Content.Text));
        }

        [Fact]
        public void BuildPartyOptionLabels_NeedsExactlyTwoAssignments()
        {
            var roles = new List<string> { "Supplier", "Customer" };
            // The second argument of each PartyAssignment is an index into roles.
            var two = new TwoPartyResult("contract", roles,
                new List<PartyAssignment> { new("Acme Ltd", 0), new("Beta Inc", 1) });

            Assert.Equal(new[] { "Acme Ltd — Supplier", "Beta Inc — Customer" }, CoreApp.BuildPartyOptionLabels(two));
            // With only one assignment the result is empty rather than a partial list.
            Assert.Empty(CoreApp.BuildPartyOptionLabels(two with { Assignments = two.Assignments.Take(1).ToList() }));
        }

        [Fact]
        public void ResolveBySmallestSpan_PrefersTheTightestPair()
        {
            // "Supplier shall repair" occurs twice, and only the second occurrence is close to "at
            // its cost".
            const string text = "The Supplier shall repair defects. Other words follow here. The Supplier shall repair the Goods at its cost.\r";
            var doc = new Document(text);

            // approxCharPos 0 sits at the first occurrence, yet the tighter second pair is chosen.
            var pair = WordHighlight.ResolveBySmallestSpan(doc, "Supplier shall repair", "at its cost", approxCharPos: 0);

            Assert.NotNull(pair);
            Assert.Equal(text.LastIndexOf("Supplier shall repair", StringComparison.Ordinal), pair!.Value.start.Start);
            Assert.Equal(text.IndexOf("at its cost", StringComparison.Ordinal) + "at its cost".Length, pair.Value.end.End);
            // With the anchors reversed no end follows a start, so there is no pair.
            Assert.Null(WordHighlight.ResolveBySmallestSpan(doc, "at its cost", "Supplier shall repair", 0));
        }
    }
}
