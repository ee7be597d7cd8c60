/*
 * Maps HTTP routes onto three in-memory stores shared by all requests. Register keeps one customer
 * per external user id, so repeat calls return the same id and key. Checkout, top-up and portal
 * each store a generated HTML page under a new id and reply with its address, which the page route
 * serves. Feedback is queued and logged.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace Lorradex.Backend
{
    /// <summary>
    /// Stand-in for the Lorradex backend's registration, billing and feedback routes (ApiBaseUrl),
    /// which can't be had here; it keeps everything in memory. Billing always answers unpaid: no
    /// route turns a customer into a subscriber, and its checkout, top-up and portal pages take no
    /// payment and never lead to the success address.
    /// </summary>
    public static class BillingStandIn
    {
        private sealed record Customer(string CustomerId, string ApiKey);

        private static readonly ConcurrentDictionary<string, Customer> Customers = new();
        private static readonly ConcurrentDictionary<string, string> Pages = new();
        private static readonly ConcurrentQueue<JsonNode> Feedback = new();

        /// <summary>Adds the routes that BillingService and the Feedback page call.</summary>
        public static void Map(WebApplication app)
        {
            var prices = app.Configuration.GetSection("Billing");
            app.MapPost("/billing/register", async (HttpRequest request) =>
            {
                var body = await BodyAsync(request);
                var userId = (string?)body?["externalUserId"];
                if (string.IsNullOrWhiteSpace(userId)) return Results.BadRequest("externalUserId is required.");
                var customer = Customers.GetOrAdd(userId, _ => new Customer(
                    "cus_" + Guid.NewGuid().ToString("N")[..14], "lrx_" + Guid.NewGuid().ToString("N")));
                return Results.Json(new { customerId = customer.CustomerId, apiKey = customer.ApiKey });
            });
            app.MapGet("/billing/status", (string? externalUserId) =>
                externalUserId is null || !Customers.ContainsKey(externalUserId) ? Results.NotFound() : Results.Json(new
                {
                    hasActiveSubscription = false,
                    plan = (string?)null,
                    usage = (string?)null,
                    includedTokens = 0,
                    extraTokens = 0,
                    allowedTokens = 0,
                    usedTokens = 0,
                    withinLimit = false,
                    nextChargeAtUnix = (long?)null,
                }));
            app.MapGet("/billing/prices", () => Results.Json(new
            {
                currency = prices.GetValue("Currency", "usd"),
                monthlyPriceCents = prices.GetValue("MonthlyPriceCents", 1900L),
                annualPriceCents = prices.GetValue("AnnualPriceCents", 19000L),
                disclaimerText = prices.GetValue("DisclaimerText", "Prices exclude tax. Cancel at any time."),
                annualBadgeText = prices.GetValue("AnnualBadgeText", "2 months free"),
            }));
            app.MapPost("/billing/checkout", async (HttpRequest request) =>
            {
                var body = await BodyAsync(request);
                var interval = (string?)body?["interval"];
                return interval is "month" or "year"
                    ? PageFor(request, body, $"a subscription billed every {interval}", "cancelUrl")
                    : Results.BadRequest("interval must be month or year.");
            });
            app.MapPost("/billing/topup", async (HttpRequest request) =>
                PageFor(request, await BodyAsync(request), "a one-off top-up of extra tokens", "cancelUrl"));
            app.MapPost("/billing/portal", async (HttpRequest request) =>
                PageFor(request, await BodyAsync(request), "the billing portal", "returnUrl"));
            app.MapGet("/billing/page/{id}", (string id) =>
                Pages.TryGetValue(id, out var html) ? Results.Content(html, "text/html") : Results.NotFound());
            app.MapPost("/support/feedback", async (HttpRequest request) =>
            {
                var body = await BodyAsync(request);
                if (string.IsNullOrWhiteSpace((string?)body?["message"])) return Results.BadRequest("message is required.");
                Feedback.Enqueue(body!);
                app.Logger.LogInformation("Feedback received: {Feedback}", body!.ToJsonString());
                return Results.Ok();
            });
        }

        private static async Task<JsonNode?> BodyAsync(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        // A plain page on this stand-in that says what was asked for and links back to the cancel
        // (or return) address; its address is answered as a JSON string.
        private static IResult PageFor(HttpRequest request, JsonNode? body, string what, string backField)
        {
            var customerId = (string?)body?["customerId"];
            if (customerId is null || !Customers.Values.Any(c => c.CustomerId == customerId)) return Results.NotFound();
            var back = (string?)body?[backField];
            var id = Guid.NewGuid().ToString("N");
            Pages[id] = "<!DOCTYPE html><html><head><title>Lorradex billing stand-in</title></head><body>" +
                "<h1>Lorradex billing stand-in</h1><p>This stand-in takes no payment.</p>" +
                $"<p>Customer {WebUtility.HtmlEncode(customerId)} asked for {WebUtility.HtmlEncode(what)}.</p>" +
                (back is null ? "" : $"<p><a href=\"{WebUtility.HtmlEncode(back)}\">Back to Lorradex</a></p>") +
                "</body></html>";
            return Results.Json($"{request.Scheme}://{request.Host}/billing/page/{id}");
        }
    }
}
