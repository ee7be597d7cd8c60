/*
 * Shared helpers for the app's pages. They pick and lazily create a chat client for the selected
 * model, check the account's token allowance before AI calls, read and cache the public status
 * feed of the model's provider, run a review with one retry on the other provider after a
 * transient upstream failure, and find and activate open Word documents. Most shared state lives
 * on the passed SessionService: billing counters, the customer key, and the provider status cache
 * with its in-flight task, which RefreshProviderStatusAsync and GetCachedProviderStatus read and
 * write together. Callers pass their client fields and model id by ref, so a client made once is
 * reused.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lorradex.Core;
using Lorradex.App.Wpf.Pages;
using OpenAI.Chat;
namespace Lorradex.App.Wpf.Services;

internal static class PageShared
{
    /// <summary>
    /// Exposes the one static HttpClient that the status checks below also use.
    /// </summary>
    internal static HttpClient SharedHttpClient => Http;
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// How long a stored status counts as fresh in RefreshProviderStatusAsync.
    /// </summary>
    private static readonly TimeSpan ProviderStatusTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Starts at 0 and becomes 1 after the first TryBeginUpdateCheck. It is an int so that
    /// Interlocked can swap it atomically.
    /// </summary>
    private static int _updateCheckAttempted;

    /// <summary>
    /// Sets chat to the client for currentModelId, creating it on first use and storing it in the
    /// matching ref field so later calls reuse it. Returns false, with chat left null, when no
    /// client can be had. An id matching neither model (ignoring case) is rewritten to the Gemini
    /// id; for example, an empty saved preference ends up as modelGemini with the Gemini client.
    /// </summary>
    public static bool EnsureChatClientForCurrentModel(
        SessionService session,
        ShellWindow shell,
        string modelGemini,
        string modelGpt,
        ref string currentModelId,
        ref ChatClient? geminiClient,
        ref ChatClient? gptClient,
        out ChatClient? chat)
    {
        chat = null;

        // No client can be made without a customer key. The billing setup is started once, since
        // ??= keeps a task that is already running, and the user is asked to retry, so the first
        // call after sign-in may return false.
        if (string.IsNullOrWhiteSpace(session.CustomerApiKey))
        {
            session.BillingInitTask ??= BillingService.StripeCustomerAsync(session);
            shell.ShowToast("Preparing billing setup, please try again in a moment.", ToastKind.Info);
            return false;
        }

        try
        {
            var requestedModelId = currentModelId;
            if (string.Equals(requestedModelId, modelGemini, StringComparison.OrdinalIgnoreCase))
            {
                geminiClient ??= CoreApp.CreateChatClient(
                    session.ExternalUserId!,
                    session.CustomerApiKey!,
                    modelGemini);
                chat = geminiClient;
            }
            else if (string.Equals(requestedModelId, modelGpt, StringComparison.OrdinalIgnoreCase))
            {
                gptClient ??= CoreApp.CreateChatClient(
                    session.ExternalUserId!,
                    session.CustomerApiKey!,
                    modelGpt);
                chat = gptClient;
            }
            else
            {
                // Writing back through ref makes the caller's selected model match the client
                // actually returned.
                currentModelId = modelGemini;
                geminiClient ??= CoreApp.CreateChatClient(
                    session.ExternalUserId!,
                    session.CustomerApiKey!,
                    modelGemini);
                chat = geminiClient;
            }
            return true;
        }
        catch (Exception)
        {
            // Any exception from client creation is handled as a session problem: the user is
            // told, moved to the sign-in page, and the caller gets false.
            shell.ShowToast("The AI engine could not be initialized.\nPlease sign in again.", ToastKind.Error);
            shell.NavigateTo(new SignInPage(shell.Auth, shell.Session));
            return false;
        }
    }

    /// <summary>
    /// Returns a short label for the provider of currentModelId. It reads the Google Cloud incident
    /// feed for the Gemini model and the OpenAI status summary for any other id. Any network or
    /// parsing error yields "Unknown".
    /// </summary>
    public static async Task<string> GetProviderStatusAsync(string currentModelId, string modelGemini)
    {
        try
        {
            // Check Google for Gemini
            if (string.Equals(currentModelId, modelGemini, StringComparison.OrdinalIgnoreCase))
            {
                var googleJson = await Http.GetStringAsync("https://status.cloud.google.com/incidents.json");
                using var doc = JsonDocument.Parse(googleJson);
                var root = doc.RootElement;

                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var incident in root.EnumerateArray())
                    {
                        // An incident counts as ongoing when it has no end, a null end or a blank
                        // end string. An incident with any other end value is treated as resolved.
                        var hasEnd = incident.TryGetProperty("end", out var end);
                        var isOngoing = !hasEnd || end.ValueKind == JsonValueKind.Null || (end.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(end.GetString()));

                        // Only ongoing incidents with an array of affected products are scanned.
                        // The first matching product ends the whole scan with "Incident(s)".
                        if (isOngoing && incident.TryGetProperty("affected_products", out var products) && products.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var p in products.EnumerateArray())
                            {
                                if (p.ValueKind != JsonValueKind.Object) continue;
                                var title = p.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                                var id = p.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;

                                // A product matches by its title, ignoring case, or by its exact
                                // id. Because && binds tighter than ||, each side is its own
                                // null-checked test.
                                if (!string.IsNullOrWhiteSpace(title) && title.Equals("Gemini API", StringComparison.OrdinalIgnoreCase) ||
                                    !string.IsNullOrWhiteSpace(id) && string.Equals(id, "Z0FZJAMvEB4j3NbCJs6B", StringComparison.Ordinal))
                                {
                                    return "Incident(s)";
                                }
                            }
                        }
                    }
                }
                // A root that is not an array, or an array with no matching ongoing incident,
                // counts as operational.
                return "Operational";
            }
            else
            {
                // OpenAI for GPT
                var json = await Http.GetStringAsync("https://status.openai.com/api/v2/summary.json");
                using var doc = JsonDocument.Parse(json);

                // GetProperty throws when status or indicator is missing, and the catch turns that
                // into "Unknown". An indicator outside the four known values also maps to
                // "Unknown".
                var status = doc.RootElement.GetProperty("status").GetProperty("indicator").GetString();
                return status switch
                {
                    "none" => "Operational",
                    "minor" => "Minor incident",
                    "major" => "Major incident",
                    "critical" => "Critical",
                    _ => "Unknown"
                };
            }
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Gates an AI call on the session's billing counters and shows a toast with a subscribe or
    /// top-up action when the call is refused. Any pending billing setup is awaited first so its
    /// counters are in place.
    /// </summary>
    public static async Task<bool> EnsureUsageAllowedAsync(SessionService session, ShellWindow shell, Task? billingInitTask)
    {
        if (billingInitTask != null)
            await billingInitTask;

        // Only force-refresh usage when close to the limit
        if (session.AllowedTokens > 0 && ((double)session.UsedTokens / session.AllowedTokens) >= 0.95)
        {
            // For example, 950 used of 1000 allowed gives 0.95, so the server status is fetched
            // and copied in; 940 of 1000 gives 0.94, and the stored counters are used as they are.
            // A failed fetch leaves every counter unchanged.
            try
            {
                var status = await BillingService.GetStatusAsync(session);
                session.IncludedTokens = status.IncludedTokens;
                session.ExtraTokens = status.ExtraTokens;
                session.AllowedTokens = status.AllowedTokens;
                session.UsedTokens = status.UsedTokens;
                session.WithinLimit = status.WithinLimit;
            }
            catch { }
        }

        // Zero or negative allowance is read as having no subscription. This is checked before the
        // limit flag, so this message takes precedence.
        if (session.AllowedTokens <= 0)
        {
            shell.ShowToast("You don't have an active subscription yet.\nPlease subscribe before using AI features.", ToastKind.Info, 120, () => shell.ShowOverlay(new SubscriptionPage(session)), "Subscribe");
            return false;
        }

        // WithinLimit comes from the last billing status, which is fresh only if the refresh above
        // ran.
        if (!session.WithinLimit)
        {
            shell.ShowToast("You have reached your token limit.\nPlease buy extra tokens or wait until your subscription renews.", ToastKind.Warning, 120, () => shell.ShowOverlay(new SubscriptionPage(session)), "Top up");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the cache without starting a load. A status stored for another model reads as
    /// "Unknown", so one provider's status is never shown under another model.
    /// </summary>
    public static string GetCachedProviderStatus(SessionService session, string modelId)
    {
        if (!string.Equals(session.ProviderStatusModelId, modelId, StringComparison.OrdinalIgnoreCase))
            return "Unknown";

        return session.ProviderStatus;
    }

    /// <summary>
    /// Returns the provider status for modelId through one cache and one in-flight task per
    /// session: a fresh cached value, the running load for the same model, or a new load that takes
    /// over. For example, a GPT refresh while a Gemini load runs sets the model id to GPT and
    /// starts a new task; when the Gemini load finishes, it neither writes the cache nor clears the
    /// GPT task.
    /// </summary>
    public static Task<string> RefreshProviderStatusAsync(SessionService session, string modelId, string modelGemini, bool force)
    {
        var now = DateTime.UtcNow;

        // A fresh cached result for the same model is returned for up to five minutes unless a
        // refresh is forced. While a load runs, the model id is already the new one but the status
        // and time may still be another model's, so the running load is joined instead.
        if (!force &&
            session.ProviderStatusTask == null &&
            string.Equals(session.ProviderStatusModelId, modelId, StringComparison.OrdinalIgnoreCase) &&
            (now - session.ProviderStatusCheckedUtc) < ProviderStatusTtl)
        {
            return Task.FromResult(session.ProviderStatus);
        }

        // This check also applies when force is set, so a forced refresh for the same model joins
        // the running request instead of starting a second one.
        if (session.ProviderStatusTask != null &&
            string.Equals(session.ProviderStatusModelId, modelId, StringComparison.OrdinalIgnoreCase))
        {
            return session.ProviderStatusTask;
        }

        // The model id is set before the load starts, because the load compares against it when it
        // finishes to tell whether it still owns the cache.
        session.ProviderStatusModelId = modelId;
        session.ProviderStatusTask = ContinueLoadAsync();

        return session.ProviderStatusTask;

        async Task<string> ContinueLoadAsync()
        {
            try
            {
                var result = await GetProviderStatusAsync(modelId, modelGemini);
                // A load overtaken by one for another model leaves the cache to that one.
                if (string.Equals(session.ProviderStatusModelId, modelId, StringComparison.OrdinalIgnoreCase))
                {
                    session.ProviderStatus = result;
                    session.ProviderStatusCheckedUtc = DateTime.UtcNow;
                }
                return result;
            }
            finally
            {
                // Cleared in finally so a failed load does not block later refreshes; the cached
                // status and time stay unchanged on failure. A newer load's task is left alone.
                if (string.Equals(session.ProviderStatusModelId, modelId, StringComparison.OrdinalIgnoreCase))
                    session.ProviderStatusTask = null;
            }
        }
    }


    /// <summary>
    /// Decides whether an error justifies one retry on the other provider. Cancellation is checked
    /// first, so a user abort is never retried even if its message mentions a gateway status. Any
    /// HttpRequestException is retried. Otherwise the message is searched for 502, 503 or 504 or
    /// their reason phrases.
    /// </summary>
    public static bool IsTransientUpstreamError(Exception ex)
    {
        if (ex is OperationCanceledException) return false;

        if (ex is HttpRequestException) return true;

        var msg = ex.Message ?? string.Empty;
        return
            msg.Contains("502") ||
            msg.Contains("503") ||
            msg.Contains("504") ||
            msg.Contains("Bad Gateway", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Gateway Timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the review stage on primaryChat. When IsTransientUpstreamError accepts the exception,
    /// it runs the stage once more on a new client for the other model; any other exception, or a
    /// failure of the retry, reaches the caller. For example, a current id equal to modelGpt falls
    /// back to modelGemini, and any other id, Gemini included, falls back to GPT.
    /// </summary>
    public static async Task<ReviewResult> RunReviewWithOneFallbackAsync(
     SessionService session,
     string input,
     string partyName,
     string partyRole,
     string currentModelId,
     string modelGemini,
     string modelGpt,
     ChatClient primaryChat,
     CancellationToken ct,
     Action<string, string>? setMeta = null,
     Action<string>? status = null)
    {
        try
        {
            return await CoreApp.RunReviewStage_ReviewAsync(
                input,
                partyName,
                partyRole,
                primaryChat,
                ct
            );
        }
        catch (Exception ex) when (IsTransientUpstreamError(ex))
        {
            var fallbackModelId =
                string.Equals(currentModelId, modelGpt, StringComparison.OrdinalIgnoreCase)
                    ? modelGemini
                    : modelGpt;

            // The optional callbacks record the switch as key/value pairs and tell the user before
            // the retry starts.
            setMeta?.Invoke("fallback_used", "true");
            setMeta?.Invoke("fallback_from", currentModelId);
            setMeta?.Invoke("fallback_to", fallbackModelId);
            status?.Invoke("Retrying with the alternative provider…");

            // A new client is made for each fallback and is not cached, so the caller's stored
            // clients stay unchanged.
            var fallbackChat = CoreApp.CreateChatClient(session.ExternalUserId!, session.CustomerApiKey!, fallbackModelId);
            return await CoreApp.RunReviewStage_ReviewAsync(
                input,
                partyName,
                partyRole,
                fallbackChat,
                ct
            );
        }
    }
    /// <summary>
    /// The running Word's open documents, reached through its active document. None when Word is
    /// not running or has no document open; errors while reading the list reach the caller.
    /// </summary>
    public static List<Microsoft.Office.Interop.Word.Document> GetOpenWordDocuments()
    {
        var docs = new List<Microsoft.Office.Interop.Word.Document>();
        Microsoft.Office.Interop.Word.Document? active;
        try { active = CoreApp.GetActiveDocument(); }
        catch { return docs; }
        if (active == null) return docs;

        foreach (Microsoft.Office.Interop.Word.Document d in active.Application.Documents)
            docs.Add(d);
        return docs;
    }

    /// <summary>
    /// Finds the open document whose FullName matches, ignoring case, and activates it in Word;
    /// null when it is no longer open. Shared by the document and review pages.
    /// </summary>
    public static Microsoft.Office.Interop.Word.Document? ActivateWordDocument(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return null;
        try
        {
            // GetOpenWordDocuments can throw while listing documents; the catch below turns that,
            // and any Activate failure, into null.
            var doc = GetOpenWordDocuments().FirstOrDefault(d => string.Equals(d.FullName, fullName, StringComparison.OrdinalIgnoreCase));
            doc?.Activate();
            return doc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the first caller in the process gets true, even across threads: the exchange sets the
    /// flag to 1 atomically, and only the caller that read 0 proceeds.
    /// </summary>
    public static bool TryBeginUpdateCheck()
    {
        return Interlocked.Exchange(ref _updateCheckAttempted, 1) == 0;
    }
}
