/*
 * Runs an interactive sign-in through either Microsoft (MSAL in the system browser) or Google (an
 * installed-app authorization-code flow on a local loopback receiver). Both paths end the same
 * way: they write provider, email, tokens, a 90-day expiry, a display name and a provider-prefixed
 * external user id into the shared SessionService, then return true. Any exception before that
 * write returns false and leaves the session unchanged.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Lorradex.Core;
using Microsoft.Identity.Client;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth;

namespace Lorradex.App.Wpf.Services
{
    public class AuthService
    {
        /// <summary>
        /// The only state; each sign-in method replaces the whole session through SetSession as its
        /// last step.
        /// </summary>
        private readonly SessionService _session;

        // Replace with your real app IDs
        private const string MsClientId = "YOUR_MICROSOFT_CLIENT_ID";
        private const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID";
        private const string GoogleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

        private static readonly string[] MsScopes = new[] { "User.Read" };
        private static readonly string[] GoogleScopes = new[] { "openid", "email", "profile" };

        public AuthService(SessionService session)
        {
            _session = session;
        }

        /// <summary>
        /// A new client is built on every call and the select-account prompt is forced, so every
        /// call is fully interactive.
        /// </summary>
        public async Task<bool> SignInWithMicrosoftAsync()
        {
            var pca = PublicClientApplicationBuilder
                .Create(MsClientId)
                .WithRedirectUri("http://localhost")
                .Build();

            try
            {
                // MSAL will use the system browser by default (not embedded).
                // Force "select account" each time so the user can choose a different account.
                var result = await pca
                    .AcquireTokenInteractive(MsScopes)
                    .WithUseEmbeddedWebView(false)
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync();

                // Account can be null; email then ends up as an empty string in the session.
                var email = result.Account?.Username;
                var idToken = result.IdToken;
                var accessToken = result.AccessToken;
                // The expiry is not taken from the token's own lifetime; it is fixed at 90 days
                // after sign-in.
                var expires = DateTime.UtcNow.AddDays(90);

                // MSAL scopes only ask for User.Read (email/profile), so DisplayName would fall back to email.
                // Best-effort call Graph /me to get the actual display name.
                var displayName = email;
                // The inner try keeps Graph problems from failing sign-in: a network error, a
                // non-success status or a missing displayName property (GetProperty throws) all
                // leave displayName as the email.
                try
                {
                    using var http = new HttpClient();
                    using var req = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    using var resp = await http.SendAsync(req);
                    if (resp.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                        displayName = doc.RootElement.GetProperty("displayName").GetString() ?? email;
                    }
                }
                catch { /* ignore; fall back to username */ }

                var homeAccountId = result.Account?.HomeAccountId?.Identifier;
                // For example, an identifier "abc.def" gives "microsoft_abc.def"; a null or empty
                // one gives a null id, which BillingService.GetStatusAsync later rejects.
                var externalUserId = !string.IsNullOrEmpty(homeAccountId)
                    ? "microsoft_" + homeAccountId
                    : null;

                _session.SetSession(
                    provider: "Microsoft",
                    email: email ?? string.Empty,
                    idToken: idToken,
                    accessToken: accessToken,
                    expiresUtc: expires,
                    displayName: displayName ?? email ?? string.Empty,
                    externalUserId: externalUserId
                );
                return true;
            }
            catch
            {
                // Cancellation, a closed browser, MSAL errors and a failing SetSession all end
                // here.
                return false;
            }
        }

        public async Task<bool> SignInWithGoogleAsync(CancellationToken ct = default)
        {
            try
            {
                var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = new ClientSecrets
                    {
                        ClientId = GoogleClientId,
                        ClientSecret = GoogleClientSecret
                    },
                    Scopes = GoogleScopes
                });
                // The receiver listens on a local loopback port for the redirect that carries the
                // authorization code.
                var receiver = new LocalServerCodeReceiver();
                var codeFlow = new AuthorizationCodeInstalledApp(flow, receiver);
                var cred = await codeFlow.AuthorizeAsync("user", ct);
                if (cred == null)
                    return false;
                // This call returns the current access token and refreshes it first if it has
                // expired.
                var access = await cred.GetAccessTokenForRequestAsync(cancellationToken: ct);
                if (string.IsNullOrWhiteSpace(access))
                    return false;

                var idToken = cred.Token?.IdToken;
                string? email = null;
                string? displayName = null;
                string? externalUserId = null;
                // Without an id token, email, display name and external id stay null, so the
                // session gets an empty email and no external id.
                if (!string.IsNullOrEmpty(idToken))
                {
                    // ValidateAsync checks the signature and that the audience is this client id;
                    // a failed check throws and the method returns false.
                    var payload = await GoogleJsonWebSignature.ValidateAsync(idToken, new GoogleJsonWebSignature.ValidationSettings
                    {
                        Audience = new[] { GoogleClientId }
                    });
                    email = string.IsNullOrWhiteSpace(payload.Email) ? email : payload.Email;
                    displayName = string.IsNullOrWhiteSpace(payload.Name) ? email : payload.Name;
                    // A subject "1234" gives "google_1234"; a blank subject leaves the id null.
                    externalUserId = string.IsNullOrWhiteSpace(payload.Subject) ? externalUserId : "google_" + payload.Subject;
                }

                var expires = DateTime.UtcNow.AddDays(90);
                _session.SetSession(
                    provider: "Google",
                    email: email ?? string.Empty,
                    idToken: idToken,
                    accessToken: access,
                    expiresUtc: expires,
                    displayName: displayName ?? email ?? string.Empty,
                    externalUserId: externalUserId
                );
                return true;
            }
            catch
            {
                // Includes OperationCanceledException when ct is cancelled.
                return false;
            }
        }
    }
}
