using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenAI.Chat;
using Lorradex.Core;
using Lorradex.App.Wpf.Services;

namespace Lorradex.App.Wpf.Pages
{
    public partial class SelectPartyPage : Page
    {
        /// <summary>
        /// One choice on the page: the label shown, and the name and role the review runs for.
        /// </summary>
        public sealed record PartyOption(string Label, string PartyName, string Role);

        private readonly SessionService _session;
        private readonly ShellWindow _shell;
        private readonly TwoPartyResult? _two;
        private readonly SelectDocumentPage.DocumentOption _selectedDocument;
        private readonly string _input;
        private string _currentModelId;
        private ReviewRunLogger? _log;
        private CancellationTokenSource? _reviewCts;
        private PartyOption? _selectedParty;

        private const string modelGpt = "gpt-4o-mini";
        private const string modelGemini = "gemini-2.5-flash-lite";
        private ChatClient? _chat;
        private ChatClient? _gptClient;
        private ChatClient? _geminiClient;

        public string SubscriptionStatus { get; }
        public ObservableCollection<PartyOption> Parties { get; } = new();

        public SelectPartyPage(
            SessionService session,
            ShellWindow shell,
            TwoPartyResult? two,
            EntitiesResult? entities,
            string[] options,
            SelectDocumentPage.DocumentOption selectedDocument,
            string input,
            string currentModelId,
            string subscriptionStatus,
            ReviewRunLogger? log)
        {
            _session = session;
            _shell = shell;
            _two = two;
            _selectedDocument = selectedDocument;
            _input = input;
            _currentModelId = currentModelId;
            _log = log;
            SubscriptionStatus = subscriptionStatus;

            // The labels come from BuildPartyOptionLabels, one for each of the two assignments and
            // in the same order.
            if (options.Length > 0 && _two?.Assignments is { Count: 2 })
            {
                for (int i = 0; i < options.Length && i < _two.Assignments.Count; i++)
                {
                    var assignment = _two.Assignments[i];
                    var role = (_two.RoleTaxonomy != null && assignment.RoleIndex >= 0 && assignment.RoleIndex < _two.RoleTaxonomy.Count)
                        ? _two.RoleTaxonomy[assignment.RoleIndex]
                        : "Selected party";
                    Parties.Add(new PartyOption(options[i], assignment.PartyName, role));
                }
            }
            else
            {
                // No detected pair: every extracted entity name is offered, with the same generic
                // role ReviewPage falls back to. Names repeat in the text, so they are listed once,
                // ignoring case.
                var names = (entities?.Entities ?? new())
                    .Select(en => (en.Text ?? "").Trim())
                    .Where(n => n.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var name in names)
                    Parties.Add(new PartyOption(name, name, "Selected party"));
            }

            InitializeComponent();
            DataContext = this;

            DocNameText.Text = _selectedDocument.Title;
            NoPartiesText.Visibility = Parties.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ContinueButton.IsEnabled = Parties.Count > 0;

            Unloaded += (_, __) => { try { _reviewCts?.Cancel(); } catch { } };
        }

        private void PartyRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.DataContext is PartyOption opt)
                _selectedParty = opt;
        }

        private bool EnsureChatClientForCurrentModel()
            => PageShared.EnsureChatClientForCurrentModel(_session, _shell, modelGemini, modelGpt, ref _currentModelId, ref _geminiClient, ref _gptClient, out _chat);

        private async void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // A review is already running; a second click is ignored.
            if (_reviewCts != null) return;

            if (_selectedParty == null)
            {
                _shell.ShowToast("Please select your party before continuing.", ToastKind.Info, 10);
                return;
            }
            var party = _selectedParty;

            // Busy from here, so a second click during the checks below cannot start a second run.
            SetBusy(true);

            // The usage check must pass before any AI call; if it cannot be made (a failed billing
            // request), the review does not run either.
            bool allowed;
            try
            {
                allowed = await PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask);
            }
            catch (Exception)
            {
                _shell.ShowToast("Could not check your subscription.\nPlease try again.", ToastKind.Error, 10);
                allowed = false;
            }
            if (!allowed || !EnsureChatClientForCurrentModel() || _chat == null)
            {
                SetBusy(false);
                return;
            }

            // A run log that has already written its row (after a failed attempt) is replaced.
            if (_log == null)
            {
                _log = ReviewRunLogger.Begin();
                _log.SetMeta("action", "Review");
                _log.SetMeta("doc_chars", _input.Length.ToString());
            }
            _log.MarkStep("select_party");
            _log.SetMeta("source_page", "SelectPartyPage");
            _log.SetMeta("party_role", party.Role);
            _log.SetMeta("model_selected", _currentModelId);

            _reviewCts = new CancellationTokenSource();
            try
            {
                Status("Reviewing important terms…");
                var review = await PageShared.RunReviewWithOneFallbackAsync(
                    _session, _input, party.PartyName, party.Role,
                    _currentModelId, modelGemini, modelGpt, _chat, _reviewCts.Token,
                    (k, v) => _log?.SetMeta(k, v), Status);

                _log?.MarkStep("review_terms");
                _log?.Finish();
                _log = null;

                _shell.NavigateTo(new ReviewPage(_session, _shell, _two!, _selectedDocument, _input,
                    party.PartyName, party.Role, _currentModelId, SubscriptionStatus, review));
            }
            catch (OperationCanceledException oce)
            {
                // A cancel from this page (leaving it) is quiet; anything else is a timeout.
                bool userCancelled = _reviewCts?.IsCancellationRequested == true;
                _log?.Fail(oce);
                _log = null;
                Status(userCancelled ? "Review cancelled." : "Timeout: The service provider did not respond in time.");
                if (!userCancelled)
                    _shell.ShowToast("This is taking longer than expected.\n\nPlease try again.", ToastKind.Error, 10);
            }
            catch (Exception ex)
            {
                _log?.Fail(ex);
                _log = null;
                Status("Could not review important terms.");
                _shell.ShowToast("Could not review important terms for the selected party.\n\nPlease try again.", ToastKind.Error, 10);
            }
            finally
            {
                SetBusy(false);
                _reviewCts?.Dispose();
                _reviewCts = null;
            }
        }

        private async void SelectAnotherDocument_Click(object sender, RoutedEventArgs e)
        {
            var ok = await _shell.ConfirmAsync(
                title: "Select another document?",
                message: "This will reset your current review session.",
                primaryText: "Select",
                secondaryText: "Cancel");
            if (!ok) return;

            // A running review is cancelled and writes its row from its own catch; a run that
            // never reached the review ends here without a row.
            if (_reviewCts != null)
            {
                try { _reviewCts.Cancel(); } catch { }
            }
            else
            {
                _log?.Dispose();
                _log = null;
            }
            _shell.NavigateTo(new SelectDocumentPage(_session, _shell));
        }

        private void SetBusy(bool busy)
        {
            PartiesList.IsEnabled = !busy;
            ContinueButton.IsEnabled = !busy && Parties.Count > 0;
            BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Status(string text) => StatusText.Text = text;
    }
}
