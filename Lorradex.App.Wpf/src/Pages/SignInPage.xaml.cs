/*
 * Signs the user in with the Microsoft or Google service when its button is clicked. If the
 * service reports success and the session is then authenticated, it moves the hosting ShellWindow
 * to the document page. Both buttons share one busy flag, which SetBusy sets together with the
 * buttons' enabled state, so only one sign-in runs at a time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lorradex.App.Wpf.Services;

namespace Lorradex.App.Wpf.Pages
{
    public partial class SignInPage : Page
    {
        private readonly AuthService _auth;
        private readonly SessionService _session;
        private bool _busy;

        public SignInPage(AuthService auth, SessionService session)
        {
            _auth = auth;
            _session = session;
            InitializeComponent();
        }

        private async void MicrosoftButton_Click(object sender, RoutedEventArgs e)
            => await SignInAsync("Microsoft", _auth.SignInWithMicrosoftAsync);

        private async void GoogleButton_Click(object sender, RoutedEventArgs e)
            => await SignInAsync("Google", () => _auth.SignInWithGoogleAsync());

        /// <summary>
        /// Both providers end the same way: the document page on success, a toast on failure. The
        /// sign-in services report failure as false rather than throwing.
        /// </summary>
        private async Task SignInAsync(string provider, Func<Task<bool>> signIn)
        {
            // A second click while the browser sign-in is open is ignored.
            if (_busy) return;
            // Without a ShellWindow host there is nowhere to show a toast or navigate, so the
            // click does nothing.
            if (Window.GetWindow(this) is not ShellWindow shell) return;

            SetBusy(true, $"Signing in with {provider}… Please finish in your browser.");
            bool ok;
            try
            {
                ok = await signIn();
            }
            catch (Exception)
            {
                // A thrown exception is treated like a false result, so the busy state below is
                // still cleared and the failure toast shown.
                ok = false;
            }
            SetBusy(false, null);

            // Both are checked: a true result that leaves the session unauthenticated still counts
            // as a failure.
            if (!ok || !_session.IsAuthenticated)
            {
                shell.ShowToast($"Sign-in with {provider} did not complete.\nPlease try again.", ToastKind.Error, 10);
                return;
            }

            shell.NavigateTo(new SelectDocumentPage(_session, shell));
        }

        private void SetBusy(bool busy, string? status)
        {
            _busy = busy;
            MicrosoftButton.IsEnabled = !busy;
            GoogleButton.IsEnabled = !busy;
            BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = status ?? "";
            StatusText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
