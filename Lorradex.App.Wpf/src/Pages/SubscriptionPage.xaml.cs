/*
 * Subscription page that shows plan, renewal and token usage, and opens Stripe checkout, portal or
 * top-up pages in the browser. On load it first ensures a Stripe customer, then calls LoadAsync.
 * LoadAsync fetches the status, fetches plan prices only when there is no subscription, copies
 * token counts into the shared SessionService, and hands the status to ApplyUi to switch panels
 * and labels. Button handlers ask BillingService for a URL and open it with the shell. Failures
 * appear in StatusText, except top-up failures, which use a message box.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Lorradex.App.Wpf.Services;

namespace Lorradex.App.Wpf.Pages
{
    public partial class SubscriptionPage : Page
    {
        private readonly SessionService _session;
        /// <summary>
        /// Set from the latest successful status load and read only in LoadAsync to decide whether
        /// plan prices are needed.
        /// </summary>
        private bool _hasActiveSub;

        public SubscriptionPage(SessionService session)
        {
            InitializeComponent();
            _session = session;
        }

        /// <summary>
        /// EnsureStripeCustomerAsync handles its own errors, so LoadAsync still runs after a failed
        /// customer registration.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ClearStatus();
            await EnsureStripeCustomerAsync();
            await LoadAsync();
        }

        private async void ManageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearStatus();
                var portalUrl = await BillingService.CreatePortalSessionAsync(_session, "lorradex://return");
                OpenInBrowser(portalUrl);
            }
            catch (Exception ex)
            {
                ShowError($"Could not open portal: {ex.Message}");
            }
        }

        private async void SubscribeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearStatus();
                // A missing or unchecked AnnualRadio selects Monthly.
                var interval = AnnualRadio?.IsChecked == true
                    ? BillingService.BillingInterval.Annual
                    : BillingService.BillingInterval.Monthly;

                var checkoutUrl = await BillingService.CreateCheckoutSessionAsync(
                    _session,
                    successUrl: "lorradex://stripe/subscription/success",
                    cancelUrl: "lorradex://stripe/subscription/cancel",
                    interval: interval
                );
                OpenInBrowser(checkoutUrl);
            }
            catch (Exception ex)
            {
                ShowError($"Could not open checkout: {ex.Message}");
            }
        }

        /// <summary>
        /// The page must be hosted in a ShellWindow, because the window is cast to that type to
        /// hide the overlay.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => ((ShellWindow)Window.GetWindow(this)!).HideOverlay();

        private async void TopupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearStatus();
                const string returnUrlSuccess = "lorradex://stripe/topup/success";
                const string returnUrlCancel = "lorradex://stripe/topup/cancel";
                var url = await BillingService.CreateTopupSessionAsync(_session, returnUrlSuccess, returnUrlCancel);
                OpenInBrowser(url);
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, top-up errors appear in a modal dialog rather than in
                // StatusText.
                MessageBox.Show(ex.Message, "Top-up error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async System.Threading.Tasks.Task EnsureStripeCustomerAsync()
        {
            // The error is shown but not rethrown, so the caller continues.
            try { await BillingService.StripeCustomerAsync(_session); }
            catch (Exception ex) { ShowError($"Customer registration failed: {ex.Message}"); }
        }

        internal async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var status = await BillingService.GetStatusAsync(_session);
                _hasActiveSub = status.HasActiveSubscription;

                // Prices are fetched only when the no-subscription panel, which displays them,
                // will be visible.
                if (!_hasActiveSub)
                {
                    var prices = await BillingService.GetPlanPricesAsync();
                    if (!string.IsNullOrWhiteSpace(prices.DisclaimerText))
                        DisclaimerTextBlock.Text = prices.DisclaimerText;
                    if (!string.IsNullOrWhiteSpace(prices.AnnualBadgeText))
                        AnnualBadgeText.Text = prices.AnnualBadgeText;
                    var symbol = CurrencySymbol(prices.Currency);
                    // Cents become decimal amounts: 999 gives 9.99, and the 0.## format drops
                    // trailing zeros, so 1000 shows as 10 and 1050 as 10.5.
                    var monthlyAmount = prices.MonthlyPriceCents / 100m;
                    var annualAmount = prices.AnnualPriceCents / 100m;
                    AnnualPriceText.Text = $"{symbol}{annualAmount:0.##}";
                    MonthlyPriceText.Text = $"{symbol}{monthlyAmount:0.##}";
                }

                // The session's token counts are refreshed only on a successful load and keep
                // their old values when loading fails.
                _session.IncludedTokens = status.IncludedTokens;
                _session.ExtraTokens = status.ExtraTokens;
                _session.AllowedTokens = status.AllowedTokens;
                _session.UsedTokens = status.UsedTokens;
                _session.WithinLimit = status.WithinLimit;

                ApplyUi(status);
            }
            catch (Exception ex)
            {
                // A null status yields the no-subscription layout with cleared labels.
                ApplyUi(null);
                ShowError($"Could not load subscription status: {ex.Message}");
            }
        }

        /// <summary>
        /// Derives every visibility from one flag, so exactly one of the two panels and one of
        /// Manage or Subscribe is shown; top-up appears only with a subscription.
        /// </summary>
        private void ApplyUi(BillingService.SubscriptionStatus? status)
        {
            var hasSub = status?.HasActiveSubscription ?? false;

            ActiveSubPanel.Visibility = hasSub ? Visibility.Visible : Visibility.Collapsed;
            NoSubPanel.Visibility = hasSub ? Visibility.Collapsed : Visibility.Visible;
            ManageBtn.Visibility = hasSub ? Visibility.Visible : Visibility.Collapsed;
            SubscribeBtn.Visibility = hasSub ? Visibility.Collapsed : Visibility.Visible;
            TopupButton.Visibility = hasSub ? Visibility.Visible : Visibility.Collapsed;

            if (!hasSub)
            {
                PlanLabel.Text = "";
                TrialOrNextChargeLabel.Text = "";
                UsageLabel.Text = "";
                TokenDetailsLabel.Text = "";
                return;
            }

            // A null plan name falls back to a generic label.
            PlanLabel.Text = status!.Plan ?? "Subscription active";

            // A plan counts as a trial when its name contains "trial" in any case; a null plan
            // gives -1 and is treated as not a trial.
            var isTrial = (status.Plan?.IndexOf("trial", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

            // The pattern is false for null and for zero or negative timestamps, which fall
            // through to the undated labels.
            if (status.NextChargeAtUnix is > 0)
            {
                var nextLocal = DateTimeOffset.FromUnixTimeSeconds(status.NextChargeAtUnix.Value).ToLocalTime();
                var remaining = nextLocal - DateTimeOffset.Now;
                // Partial days round up: 1.2 days left shows 2. A date already past gives zero or
                // a negative value, which is clamped to 0.
                var days = (int)Math.Ceiling(remaining.TotalDays);
                if (days < 0) days = 0;

                TrialOrNextChargeLabel.Text = isTrial
                    ? $"Free trial ends in {days} day{(days == 1 ? "" : "s")} ({nextLocal:MMM d, yyyy})"
                    : $"Renews in {days} day{(days == 1 ? "" : "s")} ({nextLocal:MMM d, yyyy})";
            }
            else
            {
                TrialOrNextChargeLabel.Text = isTrial ? "Free trial active" : "Subscription active";
            }

            // N0 adds group separators with no decimals, for example 12,500 / 50,000.
            UsageLabel.Text = $"{status.UsedTokens:N0} / {status.AllowedTokens:N0} tokens used";

            // The top-up line appears only when extra tokens were bought.
            if (status.ExtraTokens > 0)
            {
                TokenDetailsLabel.Text = $"Included: {status.IncludedTokens:N0}\nTop-ups: {status.ExtraTokens:N0}";
            }
            else
            {
                TokenDetailsLabel.Text = $"Included: {status.IncludedTokens:N0}";
            }
        }

        /// <summary>
        /// UseShellExecute hands the URL to the shell, which opens it in the default browser
        /// instead of trying to run it as an executable.
        /// </summary>
        private void OpenInBrowser(string url) => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        private void ClearStatus() { StatusText.Text = ""; StatusText.Visibility = Visibility.Collapsed; }
        private void ShowError(string message) { StatusText.Text = message; StatusText.Visibility = Visibility.Visible; }

        /// <summary>
        /// USD, EUR and GBP map to symbols after trimming and uppercasing; any other code is shown
        /// uppercased with a trailing space, so "chf" gives "CHF ", and null or blank gives an
        /// empty string.
        /// </summary>
        private static string CurrencySymbol(string currency)
        {
            return (currency ?? "").Trim().ToUpperInvariant() switch
            {
                "USD" => "$",
                "EUR" => "€",
                "GBP" => "£",
                _ => string.IsNullOrWhiteSpace(currency) ? "" : currency.ToUpperInvariant() + " "
            };
        }
    }
}
