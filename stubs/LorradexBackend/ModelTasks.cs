using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorradex.Backend
{
    /// <summary>
    /// The stand-in's model: each task Lorradex asks for (told by the start of the system message),
    /// answered from the user message, a JSON object, by plain text rules.
    /// </summary>
    public static class ModelTasks
    {
        private static readonly (string Prefix, Func<JsonElement, string> Answer)[] Tasks =
        {
            ("Task: detect parties.", DetectParties),
            ("Task: review important terms.", Review),
            ("Task: tell me more.", TellMeMore),
            ("Task: redraft.", Redraft),
            ("Task: draft a new clause.", Draft),
        };

        // A sentence runs to . ! or ? before whitespace (not after a common abbreviation) or to the line end.
        private static readonly Regex Sentence = new(
            @"\S[^\r\n]*?(?:(?<!\b(?:Ltd|Inc|Co|Corp|No|Mr|Mrs|Ms|Dr|Prof|e\.g|i\.e|etc))[.!?](?=\s|$)|(?=[\r\n])|$)");

        // A defined term in brackets: ("the Supplier"), (the "Customer"), (hereinafter “the Buyer”).
        private static readonly Regex DefinedTerm = new(
            @"\([^()""“”]{0,60}?[""“]\s*(?:the\s+)?(?<label>[^""“”()]{1,40}?)\s*[""”]\s*\)", RegexOptions.IgnoreCase);

        private static readonly Regex Modal = new(@"\b(?:shall|must|will|may)\b", RegexOptions.IgnoreCase);

        // Kinds of term, most specific first; a sentence is a term when any of them matches.
        private static readonly (string Title, Regex Words)[] Kinds =
        {
            ("Indemnity", Words("indemnif\\w*")),
            ("Liability", Words("liable", "liability", "liabilities")),
            ("Termination", Words("terminat\\w*")),
            ("Payment", Words("pay", "pays", "paid", "payable", "payment", "fees?", "invoices?")),
            ("Damages and penalties", Words("damages", "penalt\\w*", "forfeit\\w*")),
            ("Warranty", Words("warrant\\w*")),
            ("Breach", Words("breach\\w*")),
            ("Obligation", Words("shall", "must")),
        };

        /// <summary>The reply for the task the system message names, or null when it names none.</summary>
        public static string? Answer(string system, string user)
        {
            var task = Tasks.FirstOrDefault(t => system.StartsWith(t.Prefix, StringComparison.Ordinal));
            if (task.Answer is null) return null;
            using var json = JsonDocument.Parse(user);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("it is no JSON object.");
            return task.Answer(json.RootElement);
        }

        /// <summary>
        /// Roles are the terms defined in the preamble right after a candidate name; each party is the
        /// first candidate named since the previous definition. Short of two, the first candidates left
        /// fill in, each with the role defined nearest after it.
        /// </summary>
        private static string DetectParties(JsonElement request)
        {
            var preamble = Str(request.GetProperty("document"), "preamble");
            var candidates = request.GetProperty("candidate_names").EnumerateArray()
                .Select(c => c.GetString() ?? "").Where(c => c.Trim().Length > 0).ToList();
            var defined = DefinedTerm.Matches(preamble).Select(m => (Label: m.Groups["label"].Value.Trim(), m.Index, End: m.Index + m.Length)).ToList();
            var hits = candidates
                .SelectMany(c => Regex.Matches(preamble, @"(?<!\w)" + Regex.Escape(c) + @"(?!\w)", RegexOptions.IgnoreCase).Select(m => (Name: c, m.Index)))
                .OrderBy(h => h.Index).ThenByDescending(h => h.Name.Length).ToList();

            var roles = new List<string>();
            var parties = new List<(string Name, string Role)>();
            void Assign(string name, string role)
            {
                if (!roles.Contains(role, StringComparer.OrdinalIgnoreCase)) roles.Add(role);
                if (parties.Count < 2 && !parties.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    parties.Add((name, role));
            }

            var from = 0;
            foreach (var term in defined)
            {
                var party = hits.FirstOrDefault(h => h.Index >= from && h.Index < term.Index).Name;
                from = term.End;
                if (party is not null) Assign(party, term.Label);
            }
            foreach (var name in candidates.OrderBy(c => hits.FindIndex(h => h.Name == c) is var i && i < 0 ? int.MaxValue : i))
            {
                if (parties.Count == 2) break;
                var at = hits.FirstOrDefault(h => h.Name == name).Index;
                Assign(name, defined.FirstOrDefault(t => t.Index > at).Label ?? "Party");
            }

            return Serialize(new
            {
                doc_type = IsAgreement(preamble) ? "contract" : "non_legal",
                role_taxonomy = roles,
                assignments = parties.Select(p => new
                {
                    party_name = p.Name,
                    role_index = roles.FindIndex(r => r.Equals(p.Role, StringComparison.OrdinalIgnoreCase)),
                }),
            });
        }

        /// <summary>Every sentence of five words or more that carries a duty or a risk is a term.</summary>
        private static string Review(JsonElement request)
        {
            var (party, role, text) = (Str(request, "party_name"), Str(request, "role"), Str(request, "document"));
            var terms = new List<object>();
            foreach (Match s in Sentence.Matches(text))
            {
                var kind = KindOf(s.Value);
                var words = Regex.Matches(s.Value, @"\S+");
                if (kind is null || words.Count < 5) continue;
                var shortSpan = words.Count <= 8;
                var startAnchor = shortSpan ? Trimmed(s.Value) : Trimmed(s.Value[..(words[4].Index + words[4].Length)]);
                var endAnchor = shortSpan ? startAnchor : Trimmed(s.Value[words[^5].Index..]);
                terms.Add(new
                {
                    title = kind.Value.Title,
                    start_anchor = startAnchor,
                    end_anchor = endAnchor,
                    short_span = shortSpan,
                    explanation = $"{kind.Value.Title}: {Effect(s.Value, party, role)} (\"{Phrase(s.Value, kind.Value.Words)}\").",
                    self_check = text.Contains(startAnchor, StringComparison.Ordinal) && text.Contains(endAnchor, StringComparison.Ordinal),
                    position_hint = Math.Round((double)s.Index / Math.Max(1, text.Length), 4),
                });
            }
            return Serialize(new
            {
                doc_type = IsAgreement(text) ? "contract" : "non_legal",
                perspective = $"{party} — {role}",
                terms,
            });
        }

        /// <summary>The short explanation, then what each sentence of the clause does to the party.</summary>
        private static string TellMeMore(JsonElement request)
        {
            var (clause, party, role) = (Str(request, "clause"), Str(request, "party_name"), Str(request, "role"));
            var more = new StringBuilder($"For {party} as {role}: {Str(request, "short_explanation")}".Trim());
            foreach (Match s in Sentence.Matches(clause))
            {
                if (KindOf(s.Value) is not { } kind) continue;
                more.Append($"\n- {kind.Title}: \"{Trimmed(s.Value)}\" — {Effect(s.Value, party, role)}; it turns on \"{Phrase(s.Value, kind.Words)}\".");
            }
            if (!more.ToString().Contains('\n'))
                more.Append($"\nThe clause \"{Trimmed(clause)}\" sets no express duty, payment or risk for {party}.");
            return more.ToString();
        }

        /// <summary>
        /// Softens the duties the clause puts on the party ("shall pay" becomes "shall use reasonable
        /// endeavours to pay"), then applies the notes: each replace "A" with "B" is done, any other
        /// note is added as a sentence at the end.
        /// </summary>
        private static string Redraft(JsonElement request)
        {
            var (party, role, notes) = (Str(request, "party_name"), Str(request, "role"), Str(request, "notes"));
            var text = Sentence.Replace(Str(request, "clause"), s => !BindsParty(s.Value, party, role) ? s.Value
                : Regex.Replace(s.Value, @"\b(?:shall|must)\s+(?!not\b|be\b|use\b)(\w+)", m => "shall use reasonable endeavours to " + m.Groups[1].Value,
                    RegexOptions.IgnoreCase));

            var replace = new Regex(@"replace\s+[""“](?<a>[^""”]+)[""”]\s+(?:with|by)\s+[""“](?<b>[^""”]*)[""”]\s*[.;]?", RegexOptions.IgnoreCase);
            foreach (Match r in replace.Matches(notes))
                text = Regex.Replace(text, Regex.Escape(r.Groups["a"].Value), r.Groups["b"].Value.Replace("$", "$$"), RegexOptions.IgnoreCase);
            var added = Regex.Replace(replace.Replace(notes, ""), @"^\s*add\b\s*:?\s*", "", RegexOptions.IgnoreCase).Trim().Trim('"', '“', '”');
            if (added.Length > 0)
                text = text.TrimEnd() + " " + AsSentence(added);
            return text;
        }

        /// <summary>
        /// A clause numbered after the document's last numbered clause, one sub-clause for each
        /// instruction (split at ; or line breaks), headed by the kind named before "clause" if any.
        /// </summary>
        private static string Draft(JsonElement request)
        {
            var instructions = Str(request, "instructions");
            var numbers = Regex.Matches(Str(request, "document"), @"(?<![^\r\n])\s*(\d{1,3})\.(?:\d|\s)").Select(m => int.Parse(m.Groups[1].Value));
            var n = numbers.DefaultIfEmpty(0).Max() + 1;
            var heading = Regex.Match(instructions, @"\b(?!(?:a|an|the|new)\b)([A-Za-z-]+)\s+clause\b", RegexOptions.IgnoreCase);
            var parts = instructions.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Provision).Where(p => p.Length > 0).Select(AsSentence).ToList();

            if (parts.Count == 1 && !heading.Success) return $"{n}. {parts[0]}";
            var lines = parts.Select((p, i) => $"{n}.{i + 1} {p}");
            return string.Join("\n", heading.Success ? lines.Prepend($"{n}. {Capitalised(heading.Groups[1].Value)}") : lines);
        }

        // One instruction as a provision: the request words go ("Add a clause requiring X to do"
        // gives "X shall do") and "must" or "will" become "shall".
        private static string Provision(string instruction)
        {
            var request = Regex.Match(instruction,
                @"^(?:please\s+)?(?:(?:add|draft|write|insert|include)\s+(?:(?:a|an|the)\s+)?(?:new\s+)?(?:[A-Za-z-]+\s+)?(?:clause|provision)\s*(?<how>that|saying|stating|requiring|obliging|so that|under which)?\s*:?\s*)?",
                RegexOptions.IgnoreCase);
            var text = instruction[request.Length..];
            if (request.Groups["how"].Value.ToLowerInvariant() is "requiring" or "obliging")
                text = Regex.Replace(text, @"^(.+?)\s+to\s+", "$1 shall ");
            return Regex.Replace(text, @"\b(?:must|will)\b", "shall", RegexOptions.IgnoreCase);
        }

        // --------- helpers -------------------------------------------------

        private static Regex Words(params string[] words)
            => new(@"\b(?:" + string.Join("|", words) + @")\b", RegexOptions.IgnoreCase);

        private static (string Title, Regex Words)? KindOf(string sentence)
            => Kinds.Where(k => k.Words.IsMatch(sentence)).Select(k => ((string, Regex)?)k).FirstOrDefault();

        // The party is bound when it (by name or role) is the subject before the sentence's first modal verb.
        private static bool BindsParty(string sentence, string party, string role)
        {
            var modal = Modal.Match(sentence);
            return modal.Success && Mentions(sentence[..modal.Index], party, role);
        }

        private static bool Mentions(string text, string party, string role)
            => new[] { party, role }.Any(n => n.Trim().Length > 0 && text.Contains(n.Trim(), StringComparison.OrdinalIgnoreCase));

        private static string Effect(string sentence, string party, string role)
            => BindsParty(sentence, party, role) ? $"it puts a duty or risk on {party} as {role}"
                : Mentions(sentence, party, role) ? $"it gives {party} as {role} a right or protection"
                : $"it binds the other side, which matters to {party} as {role}";

        // The matched key word and up to four words after it.
        private static string Phrase(string sentence, Regex words)
        {
            var m = words.Match(sentence);
            return Trimmed(Regex.Match(sentence[m.Index..], @"^\S+(?:\s+\S+){0,4}").Value);
        }

        private static string Trimmed(string text) => text.Trim().Trim('.', ',', ';', ':', '!', '?', '"', '“', '”', '(', ')');

        private static string AsSentence(string text)
        {
            text = Capitalised(text.Trim());
            return text.Length == 0 || ".!?".Contains(text[^1]) ? text : text + ".";
        }

        private static string Capitalised(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

        private static bool IsAgreement(string text) => Regex.IsMatch(text, @"\b(?:agreement|contract)s?\b", RegexOptions.IgnoreCase);

        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string Serialize(object value) => JsonSerializer.Serialize(value, Readable);
    }
}
