/*
 * Main window hosting a content frame, an overlay frame, a toast bar and an in-window confirm
 * dialog. The constructor uses the restored session to choose the first page. Deep links from
 * startup or from the pipe enter through HandleStartupArgs. For the two Stripe success paths, it
 * reloads any open subscription page, copies fresh token counts into the session and shows a
 * toast. ShowToast, ConfirmAsync and CloseDialog move themselves onto the dispatcher when called
 * from another thread. Window closing is cancelled until the user confirms, and then _allowClose
 * lets the second Close call through.
 */
using Lorradex.App.Wpf.Pages;
using Lorradex.App.Wpf.Services;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lorradex.App.Wpf
{
    public partial class ShellWindow : Window
    {
        public SessionService Session { get; }
        public AuthService Auth { get; }
        /// <summary>
        /// Replaced on every ShowToast; the old timer is stopped first so it cannot hide the new
        /// toast early.
        /// </summary>
        private DispatcherTimer? _toastTimer;
        private Action? _toastClick;
        /// <summary>
        /// True while a fade-out is running, so HideToast ignores repeated calls until the fade
        /// finishes.
        /// </summary>
        private bool _toastHiding;
        /// <summary>
        /// Non-null while a dialog is open; CloseDialog completes it with the user's answer.
        /// </summary>
        private TaskCompletionSource<bool>? _dialogTcs;
        /// <summary>
        /// Set only after the user confirms exit, so the next Closing event is allowed through.
        /// </summary>
        private bool _allowClose;


        public ShellWindow(SessionService session, AuthService auth)
        {
            InitializeComponent();
            Session = session;
            Auth = auth;

            // The customer-id fetch is started but not awaited, so the document page appears
            // without waiting for billing.
            if (Session.TryRestore() && Session.IsAuthenticated)
            {
                if (string.IsNullOrWhiteSpace(Session.StripeCustomerId))
                    _ = BillingService.StripeCustomerAsync(Session);

                NavigateTo(new SelectDocumentPage(Session, this));
            }
            else
            {
                NavigateTo(new SignInPage(Auth, Session));
            }
            this.Closing += ShellWindow_Closing;
        }

        public void NavigateTo(Page page) => ContentFrame.Navigate(page);

        public void ShowOverlay(Page page)
        {
            OverlayFrame.Navigate(page);
            OverlayRoot.Visibility = Visibility.Visible;
            OverlayRoot.IsHitTestVisible = true;
            // Focus moves to the overlay so keyboard input goes to it instead of the page
            // underneath.
            OverlayRoot.Focus();
        }

        public void HideOverlay()
        {
            // Collapsing the overlay and turning off hit testing lets clicks reach the main
            // content frame again.
            OverlayFrame.Navigate((Uri?)null);
            OverlayRoot.Visibility = Visibility.Collapsed;
            OverlayRoot.IsHitTestVisible = false;
        }
        public async void HandleStartupArgs(string[] args)
        {
            if (args == null || args.Length == 0) return;

            var url = args.FirstOrDefault(a =>
                a.StartsWith("lorradex://", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(url)) return;

            BringToForeground();

            if (!Session.IsAuthenticated) return;

            await HandleStripeDeepLinkAsync(url);
        }

        /// <summary>
        /// The paths are matched as substrings anywhere in the URI, and the subscription check runs
        /// before the top-up check. Any other link returns without a refresh or a toast. An open
        /// SubscriptionPage is reloaded before the status call. Errors from either step end in a
        /// warning toast, and the session fields keep their old values.
        /// </summary>
        private async Task HandleStripeDeepLinkAsync(string uri)
        {
            try
            {
                string? message = null;

                if (uri.Contains("stripe/subscription/success", StringComparison.OrdinalIgnoreCase))
                {
                    message = "Your subscription is now active.";
                    if (OverlayFrame.Content is SubscriptionPage sp)
                        await sp.LoadAsync();
                }
                else if (uri.Contains("stripe/topup/success", StringComparison.OrdinalIgnoreCase))
                {
                    message = "Your top-up has been applied.";
                    if (OverlayFrame.Content is SubscriptionPage sp)
                        await sp.LoadAsync();
                }
                else
                {
                    return;
                }

                var status = await BillingService.GetStatusAsync(Session);
                Session.IncludedTokens = status.IncludedTokens;
                Session.ExtraTokens = status.ExtraTokens;
                Session.AllowedTokens = status.AllowedTokens;
                Session.UsedTokens = status.UsedTokens;
                Session.WithinLimit = status.WithinLimit;

                ShowToast(message ?? "", kind: ToastKind.Success, seconds: 10);
            }
            catch (Exception ex)
            {
                ShowToast($"Could not refresh subscription status:\n{ex.Message}", kind: ToastKind.Warning, seconds: 10);
            }
        }


        /// <summary>
        /// Setting Topmost on and then off raises the window above others without leaving it pinned
        /// on top.
        /// </summary>
        public void BringToForeground()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }


        /// <summary>
        /// Calls from other threads are run synchronously on the dispatcher. A new toast replaces
        /// the current one, including its callback and timer. The duration is clamped to at least
        /// one second, so seconds: 0 or -5 both give 1 s.
        /// </summary>
        public void ShowToast(
    string message,
    ToastKind kind = ToastKind.Info,
    int seconds = 10,
    Action? onClick = null,
    string? actionText = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                    ShowToast(message, kind, seconds, onClick: onClick, actionText: actionText));
                return;
            }

            _toastClick = onClick;

            ToastText.Text = message ?? string.Empty;

            if (onClick != null)
            {
                ToastActionButton.Visibility = Visibility.Visible;
                // Gives the action button the default label "Open" when no text is supplied.
                ToastActionButton.Content = string.IsNullOrWhiteSpace(actionText) ? "Open" : actionText;
            }
            else
            {
                ToastActionButton.Visibility = Visibility.Collapsed;
            }

            // Info and any other kind get the blue dot.
            ToastDot.Fill = kind switch
            {
                ToastKind.Success => new SolidColorBrush(Color.FromRgb(0x2E, 0xB8, 0x72)),
                ToastKind.Warning => new SolidColorBrush(Color.FromRgb(0xF0, 0xA1, 0x00)),
                ToastKind.Error => new SolidColorBrush(Color.FromRgb(0xE2, 0x4A, 0x4A)),
                _ => new SolidColorBrush(Color.FromRgb(0x25, 0x9B, 0xF0))
            };

            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            // The Tick handler stops the timer first, so it fires only once per toast.
            _toastTimer.Tick += (_, __) =>
            {
                _toastTimer?.Stop();
                HideToast();
            };
            // Clearing the flag allows the new toast to be hidden later, even if it interrupted a
            // fade-out.
            _toastHiding = false;
            ToastHost.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ToastHost.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            _toastTimer.Start();
        }


        /// <summary>
        /// The fade starts from the current opacity, so a toast that is only partly faded in does
        /// not jump. The callback and flag are cleared only when the fade completes.
        /// </summary>
        private void HideToast()
        {
            if (_toastHiding) return;
            _toastHiding = true;
            var fadeOut = new DoubleAnimation
            {
                From = ToastHost.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, __) =>
            {
                ToastHost.Visibility = Visibility.Collapsed;
                _toastClick = null;
                _toastHiding = false;
            };
            ToastHost.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        private void ToastActionButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback is copied first because the fade-out's completion clears _toastClick.
            // Any exception it throws is ignored.
            var cb = _toastClick;
            HideToast();
            try { cb?.Invoke(); } catch { }
        }

        private void ToastCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer keeps a later Tick from starting a second fade on a toast that is
            // already hidden.
            _toastTimer?.Stop();
            HideToast();
        }

        public async void LogoutWithConfirm()
        {
            var ok = await ConfirmAsync(
                "Log out",
                "This will reset your current review session.\nLog out now?",
                primaryText: "Log out",
                secondaryText: "Cancel");

            if (!ok) return;

            // The session is cleared only after the user confirms, and only then does the app
            // return to sign-in.
            Session.SignOut();
            NavigateTo(new SignInPage(Auth, Session));
        }
        private async void ShellWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_allowClose) return;

            // Cancel must be set before the first await, because the closing logic reads it as
            // soon as this handler returns at that await.
            e.Cancel = true;

            var ok = await ConfirmAsync(
                "Exit",
                "This will reset your current review session.\nExit now?",
                primaryText: "Exit",
                secondaryText: "Cancel");

            if (!ok) return;

            // The repeated Close call raises Closing again, and this time the handler returns at
            // once. The window's Closed event is what App uses to shut the process down.
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Returns a task that CloseDialog completes with true for the primary button or Enter, and
        /// false for the secondary button or Escape. Calls from other threads are re-run on the
        /// dispatcher and unwrapped. Blank button texts fall back to "OK" and "Cancel".
        /// </summary>
        public Task<bool> ConfirmAsync(string title, string message, string primaryText, string secondaryText = "Cancel")
        {
            if (!Dispatcher.CheckAccess())
                return Dispatcher.InvokeAsync(() => ConfirmAsync(title, message, primaryText, secondaryText)).Task.Unwrap();

            // A second request while a dialog is open waits for that dialog to close, then shows
            // its own, so each request gets its own answer.
            if (_dialogTcs != null)
                return _dialogTcs.Task.ContinueWith(_ => ConfirmAsync(title, message, primaryText, secondaryText),
                    TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();

            // Continuations run asynchronously, so code awaiting the answer does not run inside
            // CloseDialog's TrySetResult.
            _dialogTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            DialogTitleText.Text = title ?? "";
            DialogMessageText.Text = message ?? "";
            DialogPrimaryButton.Content = string.IsNullOrWhiteSpace(primaryText) ? "OK" : primaryText;
            DialogSecondaryButton.Content = string.IsNullOrWhiteSpace(secondaryText) ? "Cancel" : secondaryText;

            DialogOverlay.IsHitTestVisible = true;
            DialogOverlay.Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120));
            DialogOverlay.BeginAnimation(OpacityProperty, fadeIn);

            // Keyboard focus moves into the dialog, away from controls that are underneath it.
            DialogPrimaryButton.Focus();
            Keyboard.Focus(DialogPrimaryButton);

            return _dialogTcs.Task;
        }
        private void CloseDialog(bool confirmed)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => CloseDialog(confirmed));
                return;
            }

            // The field is cleared before the task completes, so a queued ConfirmAsync
            // continuation sees no open dialog and shows its own.
            var tcs = _dialogTcs;
            _dialogTcs = null;

            var fadeOut = new DoubleAnimation(DialogOverlay.Opacity, 0, TimeSpan.FromMilliseconds(120));
            fadeOut.Completed += (_, __) =>
            {
                DialogOverlay.Visibility = Visibility.Collapsed;
                DialogOverlay.IsHitTestVisible = false;
            };
            DialogOverlay.BeginAnimation(OpacityProperty, fadeOut);

            // A null source is tolerated, for example when a key press arrives during the fade-out
            // after the dialog has already been answered.
            tcs?.TrySetResult(confirmed);
        }

        private void DialogPrimary_Click(object sender, RoutedEventArgs e) => CloseDialog(true);
        private void DialogSecondary_Click(object sender, RoutedEventArgs e) => CloseDialog(false);

        /// <summary>
        /// Keys are handled only while the dialog is visible. Marking them handled stops Escape and
        /// Enter from reaching the focused control.
        /// </summary>
        private void ShellWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DialogOverlay.Visibility != Visibility.Visible) return;

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseDialog(false);
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CloseDialog(true);
                return;
            }
        }
    }
}
