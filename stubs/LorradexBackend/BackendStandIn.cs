using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorradex.Backend
{
    /// <summary>
    /// Hosts the stand-in proxy: POST /v1/chat/completions, answered in the OpenAI chat-completion
    /// shape by <see cref="ModelTasks"/>. Like a real model it stops at an output limit (setting
    /// MaxOutputTokens, default 4096, or the request's max_completion_tokens when lower), cutting the
    /// reply there with finish_reason "length". The backend's billing and feedback routes are added
    /// by <see cref="BillingStandIn"/>.
    /// </summary>
    public static class BackendStandIn
    {
        private static readonly JsonSerializerOptions AsWritten = new();

        /// <summary>Builds the app from command-line arguments such as --urls; Program runs it.</summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var maxOutputTokens = app.Configuration.GetValue("MaxOutputTokens", 4096);
            app.MapPost("/v1/chat/completions", (HttpRequest request) => CompleteAsync(request, maxOutputTokens));
            BillingStandIn.Map(app);
            return app;
        }

        /// <summary>
        /// Builds and starts the stand-in on <paramref name="url"/>, quietly; with port 0 it takes a
        /// free port, and the started app's Urls then hold the address bound.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string url)
        {
            var app = Build(new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" });
            await app.StartAsync();
            return app;
        }

        private static async Task<IResult> CompleteAsync(HttpRequest request, int maxOutputTokens)
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return Error(401, "No API key was given.", "invalid_api_key");

            JsonNode? body;
            try { body = await JsonNode.ParseAsync(request.Body); }
            catch (JsonException) { return Error(400, "The request body is not JSON."); }
            if (body?["messages"] is not JsonArray messages)
                return Error(400, "The request has no messages.");

            string Said(string role) => string.Join("\n", messages
                .Where(m => m?["role"]?.GetValue<string>() == role)
                .Select(m => ContentText(m!["content"])));

            string? reply;
            try { reply = ModelTasks.Answer(Said("system"), Said("user")); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                return Error(400, "The user message is not the JSON object this task takes: " + ex.Message);
            }
            if (reply is null)
                return Error(400, "The system message names no task this proxy serves.");

            var limit = Math.Min(maxOutputTokens, (int?)body["max_completion_tokens"] ?? (int?)body["max_tokens"] ?? int.MaxValue);
            var finish = "stop";
            if (Tokens(reply) > limit)
            {
                reply = reply[..(limit * 4)];
                finish = "length";
            }

            var promptTokens = messages.Sum(m => Tokens(ContentText(m?["content"])));
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string?)body["model"] ?? "",
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = finish },
                },
                usage = new { prompt_tokens = promptTokens, completion_tokens = Tokens(reply), total_tokens = promptTokens + Tokens(reply) },
            }, AsWritten);
        }

        // A message's content is a string or a list of parts, of which the text parts count.
        private static string ContentText(JsonNode? content) => content switch
        {
            JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"])),
            JsonValue v when v.TryGetValue(out string? s) => s,
            _ => "",
        };

        // About four characters a token, as with English text in the models it stands in for.
        private static int Tokens(string text) => (text.Length + 3) / 4;

        private static IResult Error(int status, string message, string type = "invalid_request_error")
            => Results.Json(new { error = new { message, type, param = (string?)null, code = (string?)null } }, AsWritten, statusCode: status);
    }
}
