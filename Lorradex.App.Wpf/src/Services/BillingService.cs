/*
 * Talks to the app's billing HTTP API at the configured base URL and keeps billing identity on the
 * caller's SessionService. StripeCustomerAsync registers the signed-in user once, stores the
 * returned customer id and API key on the session and saves it. The status, portal, checkout and
 * top-up calls each run it first, so the first billing action triggers registration. Only the
 * price fetch needs no session. LoadStatusIntoSessionAsync copies a fetched status onto the
 * session. Failures surface as exceptions: argument, missing-id, HTTP status and JSON errors.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lorradex.Core;

namespace Lorradex.App.Wpf.Services
{
    public static class BillingService
    {
        /// <summary>
        /// One client is shared by every call and created once with the class; its default Accept
        /// header asks for JSON.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        /// <summary>
        /// Snapshot parsed from /billing/status; token counts are 0 and WithinLimit is false when
        /// the server omits them or sends another JSON type.
        /// </summary>
        public sealed class SubscriptionStatus
        {
            public bool HasActiveSubscription { get; init; }
            public string? Plan { get; init; }
            public string? Usage { get; init; }
            public int IncludedTokens { get; init; }
            public int ExtraTokens { get; init; }
            public int AllowedTokens { get; init; }
            public int UsedTokens { get; init; }
            public bool WithinLimit { get; init; }
            public long? NextChargeAtUnix { get; init; }
        }

        /// <summary>
        /// Prices are whole cents held as long values.
        /// </summary>
        public sealed class PlanPrices
        {
            public long MonthlyPriceCents { get; init; }
            public long AnnualPriceCents { get; init; }
            /// <summary>
            /// Also used when the server sends a null currency.
            /// </summary>
            public string Currency { get; init; } = "usd";
            public string? DisclaimerText { get; init; }
            public string? AnnualBadgeText { get; init; }
        }

        public enum BillingInterval
        {
            Monthly,
            Annual
        }

        /// <summary>
        /// Read from AppSettings on every request rather than captured once, so a changed base URL
        /// applies to the next call.
        /// </summary>
        private static string ApiBase => AppSettings.Current.ApiBaseUrl;

        private static HttpClient CreateHttp()
        {
            var http = new HttpClient();
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return http;
        }

        /// <summary>
        /// Registration is skipped only when both the customer id and the API key are cached. With
        /// an id but no key, for example, the register call is made again.
        /// </summary>
        public static async Task<string?> StripeCustomerAsync(SessionService session, CancellationToken ct = default)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            // Use cache only when both customer id and API key are present (signup on server happens once).
            if (!string.IsNullOrWhiteSpace(session.StripeCustomerId) && !string.IsNullOrWhiteSpace(session.CustomerApiKey))
                return session.StripeCustomerId;

            // Null session fields serialize as JSON nulls.
            var request = new
            {
                email = session.Email,
                displayName = session.DisplayName,
                externalUserId = session.ExternalUserId
            };

            var json = JsonSerializer.Serialize(request);
            var url = ApiBase + "/billing/register";
            using var resp = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"), ct);
            resp.EnsureSuccessStatusCode();

            var raw = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing customerId property makes GetProperty throw; a JSON null gives a null id.
            var customerId = root.GetProperty("customerId").GetString();
            string? apiKey = null;
            if (root.TryGetProperty("apiKey", out var ak) && ak.ValueKind == JsonValueKind.String)
                apiKey = ak.GetString();
            // Only non-blank values overwrite, so a blank response keeps whatever the session
            // already held.
            if (!string.IsNullOrWhiteSpace(customerId))
                session.StripeCustomerId = customerId;
            if (!string.IsNullOrWhiteSpace(apiKey))
                session.CustomerApiKey = apiKey;
            // The session is saved only when at least one billing value is present.
            if (!string.IsNullOrWhiteSpace(session.StripeCustomerId) || !string.IsNullOrWhiteSpace(session.CustomerApiKey))
                session.SaveSession();
            // Can still be null or blank; every caller turns that into InvalidOperationException.
            return session.StripeCustomerId;
        }

        public static async Task<SubscriptionStatus> GetStatusAsync(SessionService session, CancellationToken ct = default)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            // Registration runs first even though the status query is keyed by external user id,
            // not customer id.
            var customerId = await StripeCustomerAsync(session, ct);
            if (string.IsNullOrWhiteSpace(customerId))
                throw new InvalidOperationException("No Stripe customer id.");

            var externalUserId = session.ExternalUserId;
            if (string.IsNullOrWhiteSpace(externalUserId))
                throw new InvalidOperationException("No User ID.");

            // The id is percent-escaped, so "google_1 2" is sent as "google_1%202".
            var url = ApiBase + "/billing/status?externalUserId=" + Uri.EscapeDataString(externalUserId);
            using var resp = await Http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();

            var raw = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A missing or non-number property gives 0; a number that does not fit an int, such as
            // 1.5 or 3000000000, makes GetInt32 throw.
            int GetInt(string name)
                => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;

            // Missing or non-boolean values read as false.
            bool GetBool(string name)
                => root.TryGetProperty(name, out var p) && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False) && p.GetBoolean();

            // hasActiveSubscription is required and throws when absent; plan and usage throw if
            // present but neither string nor null.
            return new SubscriptionStatus
            {
                HasActiveSubscription = root.GetProperty("hasActiveSubscription").GetBoolean(),
                Plan = root.TryGetProperty("plan", out var p) ? p.GetString() : null,
                Usage = root.TryGetProperty("usage", out var u) ? u.GetString() : null,
                IncludedTokens = GetInt("includedTokens"),
                ExtraTokens = GetInt("extraTokens"),
                AllowedTokens = GetInt("allowedTokens"),
                UsedTokens = GetInt("usedTokens"),
                WithinLimit = GetBool("withinLimit"),
                NextChargeAtUnix = root.TryGetProperty("nextChargeAtUnix", out var ch) && ch.ValueKind == JsonValueKind.Number ? ch.GetInt64() : null
            };
        }

        public static async Task<string> CreatePortalSessionAsync(SessionService session, string? returnUrl = null, CancellationToken ct = default)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            var customerId = await StripeCustomerAsync(session, ct);
            if (string.IsNullOrWhiteSpace(customerId))
                throw new InvalidOperationException("No Stripe customer id.");

            var request = new
            {
                customerId,
                returnUrl
            };

            var json = JsonSerializer.Serialize(request);
            var url = ApiBase + "/billing/portal";
            using var resp = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"), ct);
            resp.EnsureSuccessStatusCode();
            // Whitespace is trimmed first and quotes second, so a JSON string body like "abc" plus
            // a newline and a plain-text body abc both yield abc.
            return (await resp.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
        }

        public static async Task<string> CreateCheckoutSessionAsync(
            SessionService session,
            string? successUrl = null,
            string? cancelUrl = null,
            BillingInterval interval = BillingInterval.Monthly,
            CancellationToken ct = default)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            var customerId = await StripeCustomerAsync(session, ct);
            if (string.IsNullOrWhiteSpace(customerId))
                throw new InvalidOperationException("No Stripe customer id.");

            // Annual maps to "year"; every other value maps to "month".
            var intervalValue = interval == BillingInterval.Annual ? "year" : "month";
            var request = new
            {
                customerId,
                successUrl,
                cancelUrl,
                interval = intervalValue
            };

            var json = JsonSerializer.Serialize(request);
            var url = ApiBase + "/billing/checkout";
            using var resp = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"), ct);
            // Unlike the other calls, a failure here carries the status code, reason and response
            // body in the exception message.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new HttpRequestException($"Billing checkout failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
            }

            return (await resp.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
        }

        public static async Task<string> CreateTopupSessionAsync(
            SessionService session,
            string? successUrl = null,
            string? cancelUrl = null,
            CancellationToken ct = default)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            var customerId = await StripeCustomerAsync(session, ct);
            if (string.IsNullOrWhiteSpace(customerId))
                throw new InvalidOperationException("No Stripe customer id.");

            var request = new
            {
                customerId,
                successUrl,
                cancelUrl
            };

            var json = JsonSerializer.Serialize(request);
            var url = ApiBase + "/billing/topup";
            using var resp = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"), ct);
            resp.EnsureSuccessStatusCode();
            return (await resp.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
        }

        /// <summary>
        /// Fetches plan prices from the server so the client does not hardcode amounts.
        /// </summary>
        public static async Task<PlanPrices> GetPlanPricesAsync(CancellationToken ct = default)
        {
            var url = ApiBase + "/billing/prices";
            using var resp = await Http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            var doc = await resp.Content.ReadAsStringAsync(ct);
            using var parsed = JsonDocument.Parse(doc);
            var root = parsed.RootElement;
            return new PlanPrices
            {
                Currency = root.GetProperty("currency").GetString() ?? "usd",
                MonthlyPriceCents = root.GetProperty("monthlyPriceCents").GetInt64(),
                AnnualPriceCents = root.GetProperty("annualPriceCents").GetInt64(),
                DisclaimerText = root.TryGetProperty("disclaimerText", out var d) ? d.GetString() : null,
                AnnualBadgeText = root.TryGetProperty("annualBadgeText", out var b) ? b.GetString() : null
            };
        }

        public static async Task LoadStatusIntoSessionAsync(SessionService session, CancellationToken ct = default)
        {
            // If this throws, nothing below runs and the session keeps its previous billing values
            // and loaded flag.
            var status = await GetStatusAsync(session, ct);
            session.HasActiveSubscription = status.HasActiveSubscription;
            session.Plan = status.Plan;
            session.IncludedTokens = status.IncludedTokens;
            session.ExtraTokens = status.ExtraTokens;
            session.AllowedTokens = status.AllowedTokens;
            session.UsedTokens = status.UsedTokens;
            session.WithinLimit = status.WithinLimit;
            // Set only after every copied field is updated; Usage and NextChargeAtUnix are not
            // copied onto the session.
            session.BillingStatusLoaded = true;
        }
    }
}
