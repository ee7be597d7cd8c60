/*
 * Keeps the signed-in user's session in memory and saves its identity and keys between runs.
 * SessionService holds sign-in data, billing counters, model and highlight preferences, and the
 * provider status cache. SetSession, TryRestore and SignOut go through TokenStore, which writes
 * the saved fields as JSON encrypted with Windows DPAPI for the current user. Only TokenPayload's
 * fields survive a restart; counters, preferences and caches on a new instance start from their
 * defaults.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lorradex.App.Wpf.Services;

public class SessionService
{
    private readonly TokenStore _store;

    public string? Provider { get; private set; }
    public string? Email { get; private set; }
    public string? IdToken { get; private set; }
    public string? AccessToken { get; private set; }
    public DateTime? ExpiresAtUtc { get; private set; }
    public string? DisplayName { get; private set; }
    public string? ExternalUserId { get; private set; }
    public string? StripeCustomerId { get; set; }
    public int IncludedTokens { get; set; }
    public int ExtraTokens { get; set; }
    public int AllowedTokens { get; set; }
    public int UsedTokens { get; set; }
    public bool WithinLimit { get; set; }
    /// <summary>
    /// Not written by SaveSession, so it is not kept across restarts. SignOut resets it to empty.
    /// </summary>
    public string? PreferredModelId { get; set; } = "";
    /// <summary>
    /// Stores a Word WdColorIndex value as an int, with wdGray25 as the default.
    /// </summary>
    public int PreferredHighlightColorIndex { get; set; } = (int)Microsoft.Office.Interop.Word.WdColorIndex.wdGray25;
    public string? CustomerApiKey { get; set; }
    /// <summary>
    /// Set by EnsureChatClientForCurrentModel and awaited by EnsureUsageAllowedAsync, so the
    /// billing setup runs at most once at a time per session.
    /// </summary>
    public Task? BillingInitTask { get; set; }
    /// <summary>
    /// These four members form the provider status cache owned by RefreshProviderStatusAsync: the
    /// last status, the model it belongs to, when it was checked, and the load in flight.
    /// </summary>
    public string ProviderStatus { get; set; } = "Unknown";
    public string ProviderStatusModelId { get; set; } = "";
    public DateTime ProviderStatusCheckedUtc { get; set; } = DateTime.MinValue;
    public Task<string>? ProviderStatusTask { get; set; }

public bool BillingStatusLoaded { get; set; }
public bool HasActiveSubscription { get; set; }
public string? Plan { get; set; }
/// <summary>
/// Empty until billing status has loaded and a subscription is active. After that it is "Trial"
/// when the plan contains "trial" in any case (for example "Monthly Trial"), and "Pro" for any
/// other plan, including none.
/// </summary>
public string? SubscriptionBadge
{
    get
    {
        if (!BillingStatusLoaded) return "";
        if (!HasActiveSubscription) return "";
        var plan = Plan ?? "";
        if (plan.Contains("trial", StringComparison.OrdinalIgnoreCase)) return "Trial";
        return "Pro";
    }
}

    public SessionService(TokenStore store)
    {
        _store = store;
    }

    /// <summary>
    /// True only for an access token whose expiry is more than one minute away, so a token about to
    /// expire already counts as signed out.
    /// </summary>
    public bool IsAuthenticated =>
        !string.IsNullOrEmpty(AccessToken) &&
        ExpiresAtUtc.HasValue &&
        ExpiresAtUtc.Value > DateTime.UtcNow.AddMinutes(1);

    /// <summary>
    /// Replaces the identity and resets billing counters, subscription flags and the provider
    /// cache, then saves. StripeCustomerId and CustomerApiKey are not reset here, so their current
    /// values are saved with the new identity.
    /// </summary>
    public void SetSession(string provider, string email, string? idToken, string accessToken, DateTime expiresUtc, string? displayName = null, string? externalUserId = null)
    {
        Provider = provider; Email = email; IdToken = idToken;
        AccessToken = accessToken; ExpiresAtUtc = expiresUtc; DisplayName = displayName ?? email; ExternalUserId = externalUserId;
        IncludedTokens = 0; ExtraTokens = 0; AllowedTokens = 0; UsedTokens = 0; WithinLimit = false; BillingInitTask = null; BillingStatusLoaded = false; HasActiveSubscription = false; Plan = null;
        ProviderStatus = "Unknown"; ProviderStatusModelId = ""; ProviderStatusCheckedUtc = DateTime.MinValue; ProviderStatusTask = null;
        SaveSession();
    }

    /// <summary>
    /// Missing strings are saved as empty, and a missing expiry is saved as one hour from now.
    /// </summary>
    public void SaveSession()
    {
        _store.Save(new TokenPayload
        {
            Provider = Provider ?? string.Empty,
            Email = Email ?? string.Empty,
            IdToken = IdToken,
            AccessToken = AccessToken ?? string.Empty,
            ExpiresAtUtc = ExpiresAtUtc ?? DateTime.UtcNow.AddHours(1),
            DisplayName = DisplayName,
            ExternalUserId = ExternalUserId,
            StripeCustomerId = StripeCustomerId,
            CustomerApiKey = CustomerApiKey
        });
    }

    /// <summary>
    /// Loads the saved fields into the session and returns false when nothing loads. The fields are
    /// set even when the restored token fails IsAuthenticated, in which case it also returns false.
    /// </summary>
    public bool TryRestore()
    {
        var p = _store.TryLoad();
        if (p == null) return false;

        Provider = p.Provider;
        Email = p.Email;
        IdToken = p.IdToken;
        AccessToken = p.AccessToken;
        ExpiresAtUtc = p.ExpiresAtUtc;
        DisplayName = p.DisplayName ?? p.Email;
        ExternalUserId = p.ExternalUserId;
        StripeCustomerId = p.StripeCustomerId;
        CustomerApiKey = p.CustomerApiKey;
        return IsAuthenticated;
    }

    /// <summary>
    /// Clears every in-memory field, including the preferred model, and deletes the saved file.
    /// </summary>
    public void SignOut()
    {
        AccessToken = IdToken = Email = Provider = null;
        ExpiresAtUtc = null; DisplayName = null;
        ExternalUserId = null; StripeCustomerId = null; CustomerApiKey = null;
        IncludedTokens = 0; ExtraTokens = 0; AllowedTokens = 0; UsedTokens = 0; WithinLimit = false; BillingInitTask = null; BillingStatusLoaded = false; HasActiveSubscription = false; Plan = null; PreferredModelId = "";
        ProviderStatus = "Unknown"; ProviderStatusModelId = ""; ProviderStatusCheckedUtc = DateTime.MinValue; ProviderStatusTask = null;
        _store.Clear();
    }
}

public class TokenStore
{
    private readonly string _path;

    /// <summary>
    /// The session file lives in the roaming application data folder under appName. The folder is
    /// created here so that Save can write directly.
    /// </summary>
    public TokenStore(string appName)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "session.dat");
    }

    public void Save(TokenPayload payload)
    {
        var json = JsonSerializer.Serialize(payload);
        // DPAPI with CurrentUser scope ties decryption to the same Windows user account.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, bytes);
    }

    public TokenPayload? TryLoad()
    {
        // A missing, undecryptable or malformed file yields null, which TryRestore treats as no
        // saved session.
        if (!File.Exists(_path)) return null;
        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TokenPayload>(Encoding.UTF8.GetString(decrypted));
        }
        catch { return null; }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

/// <summary>
/// The saved shape of a session. On restore, a null DisplayName falls back to Email.
/// </summary>
public class TokenPayload
{
    public string Provider { get; set; } = "";
    public string Email { get; set; } = "";
    public string? IdToken { get; set; }
    public string AccessToken { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public string? DisplayName { get; set; }
    public string? ExternalUserId { get; set; }
    public string? StripeCustomerId { get; set; }
    public string? CustomerApiKey { get; set; }
}
