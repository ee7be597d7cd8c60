/*
 * Pairs a fixed task prompt with the request, serialized as a JSON user message, and sends both
 * through one shared completion path. Party detection and review ask for a JSON-object response
 * and deserialize it with snake_case names. The tell-me-more, redraft and draft calls return the
 * trimmed reply text instead. A reply that does not parse reaches callers as
 * InvalidOperationException, and each call passes its cancellation token on to the chat request.
 */
using OpenAI.Chat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorradex.Core
{
    /// <summary>
    /// Calls to the Lorradex AI proxy: each sends a system prompt and the input as the user
    /// message through the ChatClient that CoreApp.CreateChatClient builds.
    /// </summary>
    public static class BackendProxy
    {
        /// <summary>
        /// Replies use snake_case keys such as role_taxonomy and party_name, and this policy maps
        /// them onto property names like RoleTaxonomy and PartyName. Case-insensitive matching also
        /// accepts keys in other casings.
        /// </summary>
        private static readonly JsonSerializerOptions SnakeCase = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Each reply shape described in these prompts has to agree with the record it is
        /// deserialized into. A key named differently in the reply is ignored, and the property
        /// keeps its default instead of raising an error.
        /// </summary>
        private const string DetectPartiesPrompt =
            "Task: detect parties. You are given the preamble, the document end and the named entities of a document, " +
            "plus candidate_names. Decide whether it is a legal agreement or contract; if not, doc_type is \"non_legal\". " +
            "Name the two contracting parties (use the candidate names' spelling) and the role each one is given in the document. " +
            "Reply with a JSON object: {\"doc_type\": string, \"role_taxonomy\": [role labels], " +
            "\"assignments\": [{\"party_name\": string, \"role_index\": index into role_taxonomy}]} with exactly two assignments.";

        private const string ReviewPrompt =
            "Task: review important terms. You are given a contract, the party the user acts for and its role. " +
            "List the terms that matter most to that party: obligations, liabilities, payment, termination, indemnities and risks. " +
            "For each term give a short title, a start_anchor and an end_anchor copied verbatim from the document " +
            "(a few words at the start and at the end of the clause), short_span true when one anchor covers it, " +
            "an explanation for that party, self_check true only when both anchors occur verbatim in the document, " +
            "and position_hint, the clause's position in the document as a fraction from 0 to 1. " +
            "Reply with a JSON object: {\"doc_type\": string, \"perspective\": string, \"terms\": [{\"title\", \"start_anchor\", " +
            "\"end_anchor\", \"short_span\", \"explanation\", \"self_check\", \"position_hint\"}]}.";

        private const string TellMeMorePrompt =
            "Task: tell me more. Explain the clause in more depth for the party and role given, building on the short explanation. " +
            "Reply with plain text only.";

        private const string RedraftPrompt =
            "Task: redraft. Rewrite the clause in favour of the party and role given, following the user's notes when present. " +
            "Keep its paragraph breaks. Reply with the revised clause text only.";

        private const string DraftPrompt =
            "Task: draft a new clause. Draft a clause for the document given, following the instructions. " +
            "Reply with the clause text only.";

        public static async Task<TwoPartyResult> PreDetectPartiesAsync(
            string entitiesJson, string[] candidateNames, ChatClient chat, CancellationToken ct = default)
        {
            // Parsing entitiesJson first embeds it as a nested JSON object rather than as an
            // escaped string. Malformed input throws JsonException here, before any request is
            // sent.
            using var document = JsonDocument.Parse(entitiesJson);
            var user = JsonSerializer.Serialize(new
            {
                candidate_names = candidateNames,
                document = document.RootElement,
            });
            return await CompleteJsonAsync<TwoPartyResult>(chat, DetectPartiesPrompt, user, ct);
        }

        public static async Task<ReviewResult> ReviewImportantTermsAsync(
            string input, string chosenPartyName, string chosenRole, ChatClient chat, CancellationToken ct = default)
        {
            var user = JsonSerializer.Serialize(new { party_name = chosenPartyName, role = chosenRole, document = input });
            var review = await CompleteJsonAsync<ReviewResult>(chat, ReviewPrompt, user, ct);
            // A reply with no terms array leaves Terms null. Replacing it with an empty list lets
            // callers iterate the terms without a null check.
            return review with { Terms = review.Terms ?? new List<ImportantTerm>() };
        }

        public static Task<string> ExpandTermExplanationAsync(
            string originalText, string shortExplanation, string partyName, string role, ChatClient chat,
            CancellationToken ct = default)
        {
            var user = JsonSerializer.Serialize(new
            {
                clause = originalText, short_explanation = shortExplanation, party_name = partyName, role = role,
            });
            return CompleteTextAsync(chat, TellMeMorePrompt, user, ct);
        }

        public static Task<string> RedraftSpanAsync(
            string originalClause, string partyName, string role, string termExplanation, string? userNotes,
            ChatClient chat, CancellationToken ct = default)
        {
            var user = JsonSerializer.Serialize(new
            {
                clause = originalClause, party_name = partyName, role = role,
                explanation = termExplanation, notes = userNotes ?? "",
            });
            return CompleteTextAsync(chat, RedraftPrompt, user, ct);
        }

        public static Task<string> DraftNewClauseAsync(
            string documentInput, string instructions, ChatClient chat, CancellationToken ct = default)
        {
            var user = JsonSerializer.Serialize(new { instructions = instructions, document = documentInput });
            return CompleteTextAsync(chat, DraftPrompt, user, ct);
        }

        private static async Task<T> CompleteJsonAsync<T>(ChatClient chat, string system, string user, CancellationToken ct)
        {
            // JSON-object mode asks for a JSON object but does not fix its shape, so the
            // deserialization below still has to be checked.
            var options = new ChatCompletionOptions { ResponseFormat = ChatResponseFormat.CreateJsonObjectFormat() };
            var text = await CompleteAsync(chat, system, user, options, ct);
            try
            {
                // A reply that is the literal null deserializes to null for a reference type.
                // Turning that into a JsonException sends it down the same error path as
                // unparsable text.
                return JsonSerializer.Deserialize<T>(text, SnakeCase)
                       ?? throw new JsonException("The reply is null.");
            }
            catch (JsonException ex)
            {
                // Callers get one exception type for any unusable reply, with the parse error kept
                // as the inner exception. Cancellation and transport errors from the call itself
                // are not caught here.
                throw new InvalidOperationException("The AI reply was not the JSON object asked for.", ex);
            }
        }

        private static Task<string> CompleteTextAsync(ChatClient chat, string system, string user, CancellationToken ct)
            => CompleteAsync(chat, system, user, new ChatCompletionOptions(), ct);

        private static async Task<string> CompleteAsync(
            ChatClient chat, string system, string user, ChatCompletionOptions options, CancellationToken ct)
        {
            // The system message carries the task prompt, and the user message carries the
            // serialized request.
            ChatMessage[] messages = { new SystemChatMessage(system), new UserChatMessage(user) };
            var completion = (await chat.CompleteChatAsync(messages, options, ct)).Value;
            // The text of every content part is joined, so a reply split into parts reads as one
            // string; for example, the parts "Hello " and "world\n" give "Hello world".
            return string.Concat(completion.Content.Select(p => p.Text)).Trim();
        }
    }
}
