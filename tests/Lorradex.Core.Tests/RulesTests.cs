/*
 * Checks the text helpers in TextOps and WordHighlight.WordDiff on small fixed strings with
 * hand-worked expectations. These cover preamble and document-end extraction, line-end
 * normalisation with its offset map, and the word diff's ops and char spans.
 */
using Lorradex.Core;
using Xunit;
using WordDiff = Lorradex.Core.WordHighlight.WordDiff;

namespace Lorradex.Core.Tests
{
    /// <summary>The text rules that the jobs rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void ExtractPreamble_StopsAtFirstBlankLineFiveHundredCharsAfterBetween()
        {
            // The blank line after the title comes before "between" and is passed over. The 600
            // x's put the next blank line more than 500 chars after "between", so the preamble
            // ends there and leaves out the body.
            var head = "AGREEMENT\n\nThis Agreement is made between Acme Ltd and Beta Inc.\n" + new string('x', 600);
            Assert.Equal(head, TextOps.ExtractPreamble(head + "\n\nBody text."));

            // Without "between" (or without such a blank line) the first 1000 chars stand in.
            var plain = new string('y', 1500);
            Assert.Equal(plain[..1000], TextOps.ExtractPreamble(plain));
            // Even short text has \r\n normalised to \n.
            Assert.Equal("short\ntext", TextOps.ExtractPreamble("short\r\ntext"));
        }

        [Fact]
        public void ExtractDocumentEnd_KeepsTheLastCharsOfNormalizedText()
        {
            // Normalised "abc\ndef" has 7 chars, and its last 5 are "c\ndef".
            Assert.Equal("c\ndef", TextOps.ExtractDocumentEnd("abc\r\ndef", 5));
            // A lone \r also becomes \n, and a count beyond the length returns all of it.
            Assert.Equal("ab\nc", TextOps.ExtractDocumentEnd("ab\rc", 10));
            Assert.Equal("", TextOps.ExtractDocumentEnd("abc", 0));
        }

        [Fact]
        public void NormalizeForWordDiffWithMap_MapsBackToOriginalOffsets()
        {
            var (norm, map) = TextOps.NormalizeForWordDiffWithMap("a\r\nb\r\ac");
            Assert.Equal("a\nb\nc", norm);
            // map[i] is the original offset of normalised char i: a→0, \n→1, b→3, \n→4, c→6. The
            // control char at 5 is dropped. The final 7 is a sentinel equal to the input length.
            Assert.Equal(new[] { 0, 1, 3, 4, 6, 7 }, map);

            // Trailing whitespace is trimmed and the sentinel moves with it.
            (norm, map) = TextOps.NormalizeForWordDiffWithMap("x \r");
            Assert.Equal("x", norm);
            // The sentinel is 1, the end of the kept "x", not the input length 3.
            Assert.Equal(new[] { 0, 1 }, map);
        }

        [Fact]
        public void WordDiff_ComputesWordOpsWithCharSpans()
        {
            const string oldText = "The well-known fee is 10 EUR.";
            const string newText = "The well-known fee is 12 EUR.";

            var (ops, oldIx, newIx) = WordDiff.Compute(oldText, newText);

            Assert.Equal(new[] { WordDiff.OpKind.Equal, WordDiff.OpKind.Delete, WordDiff.OpKind.Insert, WordDiff.OpKind.Equal },
                ops.Select(o => o.Kind));
            Assert.Equal(7, oldIx.Count);
            var (ds, de) = WordDiff.OldCharSpanForDelete(ops[1], oldIx);
            var (ns, ne) = WordDiff.NewCharSpanForInsert(ops[2], newIx);
            Assert.Equal("10", oldText[ds..de]);
            Assert.Equal("12", newText[ns..ne]);
            // An Equal op has no deleted span, so (-1, -1) comes back.
            Assert.Equal((-1, -1), WordDiff.OldCharSpanForDelete(ops[0], oldIx));
        }
    }
}
