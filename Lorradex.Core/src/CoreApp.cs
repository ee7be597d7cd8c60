using Microsoft.Office.Interop.Word;
using OpenAI;
using OpenAI.Chat;
using System;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorradex.Core
{
    public static class CoreApp
    {
        // Resolve the running COM application object
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            IntPtr reserved,
            [MarshalAs(UnmanagedType.Interface)] out object ppunk);
        public static Document? GetActiveDocument()
        {
            Guid word = new Guid("000209FF-0000-0000-C000-000000000046");
            // With PreserveSig false, a failed lookup surfaces as a COMException, so this throws
            // when no instance is running.
            GetActiveObject(word, IntPtr.Zero, out object ppunk);
            // Returns whatever document is active at call time; callers should not assume it stays
            // the same across awaits.
            return ((Application)ppunk).ActiveDocument;
        }

        /// <summary>Appwide constructor for ChatClient. Outsources key/endpoint decisions.</summary>
        public static ChatClient CreateChatClient(
            string? externalUserId,
            string perCustomerApiKey,
            string model,
            string? baseUrl = null) // default behaviour: Read from AppSettings
        {
            if (string.IsNullOrWhiteSpace(perCustomerApiKey))
                throw new InvalidOperationException(
                    "API key is missing. Make sure registration has been completed."); 
            // An explicit baseUrl wins; only a null argument falls back to the app setting, so an
            // empty string still fails below.
            baseUrl ??= AppSettings.Current.ApiV1BaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("Proxy URL is not set.");

            var options = new OpenAIClientOptions
            {
                Endpoint = new Uri(baseUrl, UriKind.Absolute),
                RetryPolicy = new ClientRetryPolicy(maxRetries: 0),
            };
            // The header policy is added only for a non-blank id, and the id is trimmed before
            // sending.
            if (!string.IsNullOrWhiteSpace(externalUserId))
                options.AddPolicy(new LorradexUserHeaderPolicy(externalUserId.Trim()), PipelinePosition.PerCall);

            return new ChatClient(model, new ApiKeyCredential(perCustomerApiKey), options);
        }

        /// <summary>
        /// Extract named entities via spaCy, then call the DaD proxy to pre-detect the two legal parties (optional, exists to save user time).
        /// </summary>
        /// <param name="input">Full document text being reviewed.</param>
        /// <param name="chat">Shared chat client (same model used for DaD).</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Tuple of (two-party DaD result, extracted entities).</returns>
        public static async Task<(TwoPartyResult two, EntitiesResult ents)> RunReviewStage_PreDetectPartiesAsync(
            string input, ChatClient chat, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input document text is empty.", nameof(input));
            ct.ThrowIfCancellationRequested();

            // Two-End Input Slicing: Definitions and Parties are usually defined right at the start (preamble),
            //                        and Signature Blocks are usually found right at the end.
            var preamble = TextOps.ExtractPreamble(input);
            // Only the final 1000 characters are sent as the document end, where signature blocks
            // usually sit.
            var docEnd = TextOps.ExtractDocumentEnd(input, 1000);
            ct.ThrowIfCancellationRequested();

            // --- SPACY: Extract Named Entities ---
            var ents = await PythonEntities.ExtractEntitiesAsync(preamble + "\n\n--- document end ---\n" + docEnd);
            ct.ThrowIfCancellationRequested();

            // --- DaD PHASE 1 (DETECT): Identify (deduplicate) & Name up to 2 most pertinent parties ---
            var payload = new
            {
                preamble = preamble,
                document_end = docEnd,
                entities = ents.Entities.Select(e => new { text = e.Text, label = e.Label }).ToList()
            };
            // The serialized payload still holds every entity, duplicates included, while
            // candidateNames holds the distinct texts.
            var entitiesJson = JsonSerializer.Serialize(payload);
            // Candidate names are deduplicated ignoring case, so "ACME" and "Acme" count once; the
            // first spelling seen is kept.
            var candidateNames = payload.entities.Select(x => x.text).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            ct.ThrowIfCancellationRequested();
            var two = await BackendProxy.PreDetectPartiesAsync(
                entitiesJson: entitiesJson, candidateNames: candidateNames, chat: chat, ct: ct);
            return (two, ents); // Final Result: 2 distinct parties
        }

        public static string[] BuildPartyOptionLabels(TwoPartyResult two)
        {
            // Anything other than exactly two assignments yields an empty array, so the caller
            // shows no options instead of a partial list.
            if (two?.Assignments is null || two.Assignments.Count != 2)
                return Array.Empty<string>();

            var first = two.Assignments[0];
            var second = two.Assignments[1];
            // RoleIndex indexes RoleTaxonomy directly; an out-of-range index throws
            // ArgumentOutOfRangeException.
            var firstRoleLabel = two.RoleTaxonomy[first.RoleIndex];
            var secondRoleLabel = two.RoleTaxonomy[second.RoleIndex];

            // Each label reads "Name — Role", for example "Acme Ltd — Supplier".
            return new[]
            {
                $"{first.PartyName} — {firstRoleLabel}",
                $"{second.PartyName} — {secondRoleLabel}",
            };
        }

        /// <summary>
        /// The core of the Review Stage. Uses the review call to generate the list of ImportantTerms.
        /// </summary>
        /// <param name="input">Full document text being reviewed.</param>
        /// <param name="chosenPartyName">Name the user chose as their party.</param>
        /// <param name="chosenRole">Resolved role for that party.</param>
        /// <param name="chat">Shared chat client (same model used for DaD).</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The review result containing the ranked important term list.</returns>
        public static Task<ReviewResult> RunReviewStage_ReviewAsync(
            string input,
            string chosenPartyName,
            string chosenRole,
            ChatClient chat,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input document text is empty.", nameof(input));
            // Both name and role must be non-blank before the review call is made.
            if (string.IsNullOrWhiteSpace(chosenPartyName) || string.IsNullOrWhiteSpace(chosenRole))
                throw new ArgumentException("Party name/role must be selected.");

            // The task is returned without awaiting, so argument errors above throw synchronously
            // rather than inside the task.
            return BackendProxy.ReviewImportantTermsAsync(
                input: input,
                chosenPartyName: chosenPartyName,
                chosenRole: chosenRole,
                chat: chat,
                ct: ct);
        }

        public static void HighlightInWord(Document doc, string input, Lorradex.Core.ReviewResult review)
        {
            WordHighlight.HighlightImportantTerms(doc, input, review, WdColorIndex.wdGray25);
        }

        public static void ClearHighlights(Document doc)
        {
            // Clears highlighting across the whole document content
            doc.Content.HighlightColorIndex = WdColorIndex.wdAuto;
        }

        // ================================================================
        // || Helper class that adds an X-Lorradex-ExternalUserId header ||
        // ================================================================
        private sealed class LorradexUserHeaderPolicy : PipelinePolicy
        {
            public const string HeaderName = "X-Lorradex-ExternalUserId";
            private readonly string _externalUserId;

            public LorradexUserHeaderPolicy(string externalUserId) => _externalUserId = externalUserId;

            public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
            {
                Apply(message);
                // The header is set before passing the message on, so later policies and the
                // transport see it.
                ProcessNext(message, pipeline, currentIndex);
            }

            public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
            {
                Apply(message);
                return ProcessNextAsync(message, pipeline, currentIndex);
            }

            private void Apply(PipelineMessage message)
            {
                // Set replaces any existing header of that name, so repeated sends carry a single
                // value.
                message?.Request?.Headers?.Set(HeaderName, _externalUserId);
            }
        }
    }
}
