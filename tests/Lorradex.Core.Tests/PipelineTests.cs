/*
 * Runs the review pipeline end to end under xUnit. A collection fixture starts BackendStandIn on a
 * loopback port chosen at bind time and exposes its /v1/ base URL. Each test builds a chat client
 * against that URL through CoreApp.CreateChatClient, then drives the review, party pre-detection,
 * explanation, redraft and new-clause calls. The tests check the results against a Word Document
 * built from the same contract text. Tests that reach PythonEntities first await PythonReady, so
 * however many tests or classes ask, LaunchAsync is started only once per process.
 */
using System.Text.Json;
using Lorradex.Backend;
using Lorradex.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Office.Interop.Word;
using OpenAI.Chat;
using Xunit;

namespace Lorradex.Core.Tests
{
    /// <summary>
    /// The AI-proxy stand-in, started in-process once for the test run on a free loopback port, and
    /// the Python runtime, started once for the process (PythonEngine can be initialised only once).
    /// </summary>
    public sealed class BackendFixture : IAsyncLifetime
    {
        /// <summary>
        /// Lazy means the first read of PythonReady starts LaunchAsync, and every later reader, in
        /// any test class, awaits that same task. The default Lazy mode is thread-safe, so tests
        /// running in parallel still launch it only once. Being static, it lives for the process,
        /// not for one fixture instance.
        /// </summary>
        private static readonly Lazy<Task> Python = new(PythonEntities.LaunchAsync);
        private WebApplication? _app;

        /// <summary>Awaited by every test that reaches PythonEntities, whatever its class.</summary>
        public static Task PythonReady => Python.Value;

        /// <summary>
        /// Stays empty until InitializeAsync has run; xUnit runs that before constructing tests in
        /// the collection, which is when they read it.
        /// </summary>
        public string BaseUrl { get; private set; } = "";

        public async Task InitializeAsync()
        {
            // Port 0 asks for any free port; the real address is read back from _app.Urls on the
            // next line.
            _app = await BackendStandIn.StartAsync("http://127.0.0.1:0");
            BaseUrl = _app.Urls.First().TrimEnd('/') + "/v1/";
        }

        public async Task DisposeAsync()
        {
            // _app is null if InitializeAsync failed before assigning it, and then there is
            // nothing to dispose.
            if (_app is not null) await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// This name must match the Collection attribute on PipelineTests for xUnit to hand those tests
    /// the shared BackendFixture.
    /// </summary>
    [CollectionDefinition("Pipeline")]
    public class PipelineCollection : ICollectionFixture<BackendFixture> { }

    /// <summary>The review pipeline end to end as the app runs it: core, Python, AI proxy and Word stand-ins.</summary>
    [Collection("Pipeline")]
    public class PipelineTests
    {
        /// <summary>
        /// Must match the customer's name in Contract character for character, since tests compare
        /// it ordinally and expect it inside the model's explanations.
        /// </summary>
        private const string Customer = "Brightwater Trading Limited";

        /// <summary>
        /// Lines end in \n and the defined terms use both straight and curly quotes; one test swaps
        /// \n for \r to match what Word hands over.
        /// </summary>
        private const string Contract =
            "SUPPLY AGREEMENT\n\n" +
            "This Supply Agreement is made on 1 March 2025 between Acme Widgets Ltd, a company registered in England " +
            "whose registered office is at 1 Mill Lane, Leeds (\"the Supplier\"), and Brightwater Trading Limited, a company " +
            "registered in England whose registered office is at 22 Quay Street, Bristol (the “Customer”).\n\n" +
            "1. Supply\n" +
            "1.1 The Supplier shall deliver the Goods to the Customer's premises within 14 days of each order.\n" +
            "1.2 The Customer may inspect the Goods on delivery and reject any that are damaged.\n" +
            "2. Payment\n" +
            "2.1 The Customer shall pay each invoice within 30 days of receipt.\n" +
            "2.2 Late payments carry interest at 4% a year above the base rate.\n" +
            "3. Liability and termination\n" +
            "3.1 The Supplier shall indemnify the Customer against all claims arising from defective Goods.\n" +
            "3.2 Either party may terminate this Agreement on 90 days' written notice.\n\n" +
            "Signed for and on behalf of ACME WIDGETS LTD by Mr John Carter, Director.\n" +
            "Signed for and on behalf of Brightwater Trading Limited by Ms Priya Shah, Director.\n";

        /// <summary>
        /// Must equal clause 2.1 of Contract exactly: tests pick the term whose StartAnchor lies
        /// inside it and compare the trimmed located text to it.
        /// </summary>
        private const string PaymentClause = "2.1 The Customer shall pay each invoice within 30 days of receipt.";

        private readonly BackendFixture _backend;
        private readonly ChatClient _chat;

        public PipelineTests(BackendFixture backend)
        {
            _backend = backend;
            // xUnit builds a new PipelineTests instance per test, so each test gets its own
            // client, all pointed at the one fixture's URL.
            _chat = CoreApp.CreateChatClient("user-1", "test-key", "gemini", baseUrl: backend.BaseUrl);
        }

        /// <summary>
        /// Shared setup for the clause 2.1 tests: it runs the review, and Single throws unless
        /// exactly one term is anchored inside PaymentClause. It then locates that term in a fresh
        /// Document built from Contract. The returned range belongs to that document, so callers
        /// edit doc and span together.
        /// </summary>
        private async Task<(ImportantTerm term, Document doc, Microsoft.Office.Interop.Word.Range span)> LocatedPaymentTermAsync()
        {
            var review = await CoreApp.RunReviewStage_ReviewAsync(Contract, Customer, "Customer", _chat);
            var term = review.Terms.Single(t => PaymentClause.Contains(t.StartAnchor, StringComparison.Ordinal));
            var doc = new Document(Contract);
            return (term, doc, WordHighlight.GetSentenceRangeForTerm(doc, Contract, term));
        }

        [Fact]
        public async Task PreDetectParties_NamesBothPartiesWithTheirRolesFromDedupedEntities()
        {
            // Party pre-detection goes through the Python entity step, so the runtime must be up
            // first.
            await BackendFixture.PythonReady;

            var (two, ents) = await CoreApp.RunReviewStage_PreDetectPartiesAsync(Contract, _chat);

            // The supplier's name appears once in mixed case and once in capitals; a single
            // case-insensitive match shows the entities were deduped.
            Assert.Single(ents.Entities, e => e.Text.Equals("Acme Widgets Ltd", StringComparison.OrdinalIgnoreCase));
            Assert.Contains(ents.Entities, e => e.Text == Customer && e.Label == "ORG");
            Assert.Contains(ents.Entities, e => e.Text == "John Carter" && e.Label == "PERSON");
            Assert.Contains(ents.Entities, e => e.Text == "Priya Shah" && e.Label == "PERSON");
            Assert.Equal("contract", two.DocType);
            // Each label is "name — role", and the supplier's label is expected first.
            Assert.Equal(new[] { "Acme Widgets Ltd — Supplier", $"{Customer} — Customer" }, CoreApp.BuildPartyOptionLabels(two));
        }

        [Fact]
        public async Task ReviewImportantTerms_GivesTermsWhoseAnchorsWordLocates()
        {
            var review = await CoreApp.RunReviewStage_ReviewAsync(Contract, Customer, "Customer", _chat);

            Assert.Equal($"{Customer} — Customer", review.Perspective);
            // The loop below checks every returned term, not just the payment one.
            Assert.True(review.Terms.Count >= 4);
            var doc = new Document(Contract);
            // A term that cannot be located gives an empty string, so the anchor checks fail
            // instead of a null dereference.
            var located = review.Terms.Select(t => (term: t, text: WordHighlight.GetSentenceRangeForTerm(doc, Contract, t)?.Text ?? "")).ToList();
            foreach (var (term, text) in located)
            {
                Assert.Contains(Customer, term.Explanation);
                Assert.Contains(term.StartAnchor, text);
                Assert.Contains(term.EndAnchor, text);
            }
            // Trim drops the paragraph mark and spaces around the located sentence before the
            // exact comparison.
            Assert.Contains(located, l => l.text.Trim() == PaymentClause);
        }

        [Fact]
        public async Task TellMeMore_ExplainsTheClauseForTheParty()
        {
            var (term, _, span) = await LocatedPaymentTermAsync();

            // The clause text sent is the span located in the document, not text taken from the
            // term.
            var more = await BackendProxy.ExpandTermExplanationAsync(span.Text, term.Explanation, Customer, "Customer", _chat);

            Assert.StartsWith($"For {Customer} as Customer: {term.Explanation}", more);
            Assert.Contains("pay each invoice within 30 days", more);
        }

        [Fact]
        public async Task Redraft_AppliedAsTrackedDiff_PutsTheRevisedClauseInTheDocument()
        {
            var (term, doc, span) = await LocatedPaymentTermAsync();

            var revised = await BackendProxy.RedraftSpanAsync(
                span.Text, Customer, "Customer", term.Explanation, "Interest runs only on undisputed sums.", _chat);
            // The range is rewritten from its current text to the redraft as tracked changes in
            // the same document the span came from.
            WordHighlight.ApplyTrackedDiff(doc, span, span.Text, revised);

            Assert.Equal("2.1 The Customer shall use reasonable endeavours to pay each invoice within 30 days of receipt. " +
                "Interest runs only on undisputed sums.", revised);
            // The \r after the redraft shows it stays its own paragraph, directly before clause
            // 2.2.
            Assert.Contains(revised + "\r2.2 Late payments", doc.Content.Text);
            Assert.True(doc.Content.Revisions.Count > 0);
        }

        [Fact]
        public async Task DraftNewClause_BuildsANumberedClauseFromTheInstructions()
        {
            // The app passes the document as Word gives it, paragraphs ended by \r alone.
            var clause = await BackendProxy.DraftNewClauseAsync(
                Contract.Replace('\n', '\r'), "Add a confidentiality clause: the Supplier must keep the Customer's data secret for five years", _chat);

            Assert.Equal("4. Confidentiality\n4.1 The Supplier shall keep the Customer's data secret for five years.", clause);
        }

        [Fact]
        public async Task BlankKeyProxyUrlInputOrParty_AreRejected()
        {
            Assert.Throws<InvalidOperationException>(() => CoreApp.CreateChatClient("user-1", " ", "gemini", _backend.BaseUrl));
            // An empty base URL is rejected with the same exception type as a blank key.
            Assert.Throws<InvalidOperationException>(() => CoreApp.CreateChatClient("user-1", "test-key", "gemini", baseUrl: ""));

            // The review stage checks its arguments before returning its task.
            Assert.Throws<ArgumentException>(() => { _ = CoreApp.RunReviewStage_ReviewAsync(" ", Customer, "Customer", _chat); });
            // Empty party name.
            Assert.Throws<ArgumentException>(() => { _ = CoreApp.RunReviewStage_ReviewAsync(Contract, "", "Customer", _chat); });
            // Whitespace-only role.
            Assert.Throws<ArgumentException>(() => { _ = CoreApp.RunReviewStage_ReviewAsync(Contract, Customer, " ", _chat); });
            // ThrowsAsync accepts the error whether it is thrown at once or from the returned
            // task.
            await Assert.ThrowsAsync<ArgumentException>(() => CoreApp.RunReviewStage_PreDetectPartiesAsync("", _chat));
        }

        [Fact]
        public async Task Review_ReplyCutOffAtTheModelsOutputLimit_IsNotTheJsonAskedFor()
        {
            // So many obligations that the JSON reply runs past the model's output limit and stops mid-way.
            var longContract = Contract + string.Concat(Enumerable.Range(1, 150).Select(i =>
                $"4.{i} The Supplier shall deliver batch {i} of the Goods to the Customer's warehouse by the end of week {i}.\n"));

            // The truncated JSON fails to parse, and the core wraps that failure in an
            // InvalidOperationException with a fixed message. IsAssignableFrom below also accepts
            // subtypes of JsonException.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => CoreApp.RunReviewStage_ReviewAsync(longContract, Customer, "Customer", _chat));

            Assert.Equal("The AI reply was not the JSON object asked for.", ex.Message);
            Assert.IsAssignableFrom<JsonException>(ex.InnerException);
        }
    }
}
