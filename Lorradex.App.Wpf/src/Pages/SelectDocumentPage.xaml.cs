/*
 * Lets the signed-in user pick one of the Word documents currently open, choose between two chat
 * models, and start a review that ends on the party-selection page. On load it starts polling Word
 * every two seconds, waits for the session's billing fetch, checks that billing registration is
 * complete, and prepares the chat client and provider status, sending the user back to sign-in on
 * failure. Confirming activates the chosen Word document, places Word and this window side by
 * side, reads the full text, detects parties and navigates on with the results. _continueCts is
 * non-null while a review runs: it blocks a second confirm and is cancelled by the
 * select-another-document action.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OpenAI.Chat;
using Lorradex.Core;
using Lorradex.App.Wpf.Services;

namespace Lorradex.App.Wpf.Pages
{
    public partial class SelectDocumentPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Bindable row for one open Word document; each setter raises PropertyChanged only when
        /// the value actually changes, so in-place refreshes from polling do not redraw unchanged
        /// rows.
        /// </summary>
        public class DocumentOption : INotifyPropertyChanged
        {
            private string _title = string.Empty;
            public string Title
            {
                get => _title;
                set
                {
                    if (_title == value) return;
                    _title = value;
                    OnPropertyChanged();
                }
            }

            private string _fullName = string.Empty;
            public string FullName
            {
                get => _fullName;
                set
                {
                    if (_fullName == value) return;
                    _fullName = value;
                    OnPropertyChanged();
                }
            }

            private int _charCount;
            public int CharCount
            {
                get => _charCount;
                set
                {
                    if (_charCount == value) return;
                    _charCount = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Shared per-user state; this page reads billing and model preference from it and writes
        /// PreferredModelId back.
        /// </summary>
        private readonly SessionService _session;
        private readonly ShellWindow _shell;
        /// <summary>
        /// Active client for the current model, assigned through the out parameter of
        /// EnsureChatClientForCurrentModel and passed to party detection.
        /// </summary>
        private ChatClient _chat;
        /// <summary>
        /// Starts as the Gemini id; the constructor and Page_Loaded replace it with the session
        /// preference when that preference is one of the two known ids.
        /// </summary>
        private string _currentModelId = modelGemini;
        private const string modelGpt = "gpt-4o-mini";
        private const string modelGemini = "gemini-2.5-flash-lite";

        private readonly DispatcherTimer _statusTimer = new DispatcherTimer();
        /// <summary>
        /// Stays false until Page_Loaded has a working chat client, so combo-box selection events
        /// raised earlier, including any during InitializeComponent, are ignored.
        /// </summary>
        private bool _modelSelectionReady = false;

        public ObservableCollection<string> AvailableModels { get; } =
            new ObservableCollection<string> { "Google Gemini", "OpenAI GPT" };

        /// <summary>
        /// Read-only and not raised by a setter; ApplySnapshot raises its change notification by
        /// hand after each refresh.
        /// </summary>
        public bool HasDocuments => Documents.Count > 0;
        public ObservableCollection<DocumentOption> Documents { get; } = new();

        private string _currentModelName = "";
        public string CurrentModelName
        {
            get => _currentModelName;
            set { if (_currentModelName == value) return; _currentModelName = value; OnPropertyChanged(); }
        }

        private string _currentModelStatus = "";
        public string CurrentModelStatus
        {
            get => _currentModelStatus;
            set { if (_currentModelStatus == value) return; _currentModelStatus = value; OnPropertyChanged(); }
        }

        private string _subscriptionStatus = "";
        public string SubscriptionStatus
        {
            get => _subscriptionStatus;
            set { if (_subscriptionStatus == value) return; _subscriptionStatus = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Cached per-provider clients, passed by ref to
        /// PageShared.EnsureChatClientForCurrentModel, which may fill them.
        /// </summary>
        private ChatClient _gptClient = null!;
        private ChatClient _geminiClient = null!;

        /// <summary>
        /// COM reference to the document chosen for review; released and cleared in Page_Unloaded.
        /// </summary>
        private Microsoft.Office.Interop.Word.Document? _doc;
        private string _input = "";
        private TwoPartyResult? _two;

        /// <summary>
        /// Static, so the missing-Word warning is shown once per process even when the page is
        /// created again.
        /// </summary>
        private static bool _wordWarnedThisSession;
        /// <summary>
        /// Non-null from the start of a confirm until its finally block; it doubles as the guard
        /// against running two reviews at once.
        /// </summary>
        private CancellationTokenSource? _continueCts;
        private ReviewRunLogger? _log;
        private Task? _pythonWarmupTask;

        private Task? _billingInitTask;

        private const string UpdateInfoUrl = "https://lorradex.example/updates/version.json";

        /// <summary>
        /// Ensures the Tick handler is attached only once, since StartDocumentsPolling runs again
        /// after every cancelled or failed review.
        /// </summary>
        private bool _docsTimerHooked;
        private readonly DispatcherTimer _docsTimer = new DispatcherTimer();

        private bool _billingStatusLoaded = false;
        public bool BillingStatusLoaded
        {
            get => _billingStatusLoaded;
            set
            {
                if (_billingStatusLoaded == value) return;
                _billingStatusLoaded = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string DocumentsCountText
        {
            get
            {
                int n = Documents.Count;
                // Computed from Documents; for example, three open documents give "3 document(s)
                // detected", and zero gives the hint to enable editing in Word.
                return (n == 0) ? "No documents detected.\nIf your document is open, click Enable Editing in Word." : $"{n} document(s) detected";
            }
        }

        private DocumentOption? _selectedDocument;
        public DocumentOption? SelectedDocument
        {
            get => _selectedDocument;
            // Private setter: selection changes only through the radio-button handler or
            // ApplySnapshot. Reference comparison works because ApplySnapshot keeps existing row
            // instances.
            private set
            {
                if (ReferenceEquals(_selectedDocument, value)) return;
                _selectedDocument = value;
                OnPropertyChanged();
            }
        }

        public SelectDocumentPage(SessionService session, ShellWindow shell)
        {
            _session = session;
            _shell = shell;

            // DataContext is set to the page itself, so the XAML binds directly to these
            // properties.
            InitializeComponent();
            DataContext = this;

            // Reuse the billing fetch already running on the session, if any.
            _billingInitTask = _session.BillingInitTask ?? (_session.BillingInitTask = BillingService.LoadStatusIntoSessionAsync(_session));

            // Copies whatever the session already knows, so the badge can show before the billing
            // task finishes in Page_Loaded.
            SubscriptionStatus = _session.SubscriptionBadge;
            BillingStatusLoaded = _session.BillingStatusLoaded;

            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;

            // The provider status is refreshed without forcing every five minutes for as long as
            // the page is loaded.
            _statusTimer.Interval = TimeSpan.FromMinutes(5);
            _statusTimer.Tick += StatusTimer_Tick;
            _statusTimer.Start();

            // Apply the user's saved model preference so the initial provider check targets
            // the right model instead of always defaulting to Gemini.
            if (_session.PreferredModelId == modelGemini || _session.PreferredModelId == modelGpt)
                _currentModelId = _session.PreferredModelId;

            // Index 0 of AvailableModels is the Gemini display name and index 1 the GPT one; any
            // id other than the Gemini id maps to GPT.
            CurrentModelName = (_currentModelId == modelGemini) ? AvailableModels[0] : AvailableModels[1];
            CurrentModelStatus = PageShared.GetCachedProviderStatus(_session, _currentModelId);
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Disables the model combo box until startup finishes; the finally block re-enables it
            // on every path, including the early returns.
            SetBusy(busy: true);

            // Type.GetTypeFromProgID returns null when no COM class is registered under that
            // ProgID, which is the test used for Word being installed.
            if (!_wordWarnedThisSession && Type.GetTypeFromProgID("Word.Application") == null)
            {
                _wordWarnedThisSession = true;
                _shell.ShowToast(
                    "Microsoft Word was not detected.\nPlease install Microsoft Word / Office and restart Lorradex.",
                    ToastKind.Warning, 10);
            }

            try
            {
                // Polling starts before the billing await, so the document list fills while
                // billing is still loading.
                StartDocumentsPolling();

                try
                {
                    // A faulted billing task rethrows here and sends the user to sign-in; the
                    // return still passes through the outer finally.
                    if (_billingInitTask != null) await _billingInitTask;
                }
                catch (Exception)
                {
                    _shell.ShowToast("There was an error with checking your subscription or completing registration.\nPlease sign in again.", ToastKind.Error, 10);
                    _shell.NavigateTo(new SignInPage(_shell.Auth, _shell.Session));
                    return;
                }

                SubscriptionStatus = _session.SubscriptionBadge;
                BillingStatusLoaded = _session.BillingStatusLoaded;

                // Both the billing customer id and the customer API key must be present after
                // billing loads, or the session is treated as unregistered.
                if (string.IsNullOrWhiteSpace(_session.StripeCustomerId) ||
                    string.IsNullOrWhiteSpace(_session.CustomerApiKey))
                {
                    _shell.ShowToast("Your billing registration is incomplete.\nPlease sign in again.", ToastKind.Warning, 10);
                    _shell.NavigateTo(new SignInPage(_shell.Auth, _shell.Session));
                    return;
                }

                // A preference that is not one of the two known ids is overwritten with the
                // current id, so the session always ends up holding a valid id.
                if (_session.PreferredModelId == modelGemini || _session.PreferredModelId == modelGpt)
                    _currentModelId = _session.PreferredModelId;
                else
                    _session.PreferredModelId = _currentModelId;

                CurrentModelName = (_currentModelId == modelGemini) ? AvailableModels[0] : AvailableModels[1];

                // On failure the method returns with _modelSelectionReady still false, so later
                // combo-box changes are ignored for this page.
                if (!EnsureChatClientForCurrentModel())
                    return;

                _modelSelectionReady = true;

                StartPythonWarmup();

                CurrentModelStatus = PageShared.GetCachedProviderStatus(_session, _currentModelId);
                // DateTime.MinValue means the provider status has never been checked in this
                // session, so a forced refresh replaces the cached value.
                if (_session.ProviderStatusCheckedUtc == DateTime.MinValue)
                    CurrentModelStatus = await PageShared.RefreshProviderStatusAsync(_session, _currentModelId, modelGemini, force: true);

                // TryBeginUpdateCheck gates the update check; the task is discarded on purpose and
                // handles its own exceptions.
                if (PageShared.TryBeginUpdateCheck())
                    _ = ShowUpdateToastOnceAsync();
            }
            catch (Exception)
            {
                Status("Startup error.");
                _shell.ShowToast("Something went wrong while starting the app.\nPlease sign in again.", ToastKind.Warning, 10);
                _docsTimer.Stop();
                _statusTimer.Stop();
                _shell.NavigateTo(new SignInPage(_shell.Auth, _shell.Session));
            }
            finally
            {
                SetBusy(busy: false);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both timers are stopped here, so no Tick runs against a page that is no longer
            // shown.
            _docsTimer.Stop();
            _statusTimer.Stop();

            if (_doc != null)
            {
                // Releases the COM reference to the reviewed document; a failed release is ignored
                // and the field is cleared either way.
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(_doc); } catch { }
                _doc = null;
            }
        }

        private void DocsTimer_Tick(object? sender, EventArgs e) => RefreshOpenDocuments();

        /// <summary>
        /// Lists the running Word's open documents; none when Word is not running. When Word fails
        /// mid-read (busy, a document closing), this tick is skipped and the list stays as it was.
        /// </summary>
        private void RefreshOpenDocuments()
        {
            // The snapshot is built in full before ApplySnapshot touches Documents, so a failure
            // while reading Word leaves the bound list unchanged.
            var snapshot = new List<DocumentOption>();
            try
            {
                foreach (var d in PageShared.GetOpenWordDocuments())
                    snapshot.Add(new DocumentOption { Title = d.Name, FullName = d.FullName, CharCount = d.Characters.Count });
            }
            catch (Exception)
            {
                return;
            }
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Null when no document is selected or PageShared cannot activate it; ConfirmButton_Click
        /// checks for null right after.
        /// </summary>
        private void ActivateSelectedWordDocument()
            => _doc = PageShared.ActivateWordDocument(SelectedDocument?.FullName);

        private void StartDocumentsPolling()
        {
            // The interval and handler are set once; later calls only restart the timer and
            // refresh at once, so the list is current before the first two-second tick.
            if (!_docsTimerHooked)
            {
                _docsTimerHooked = true;
                _docsTimer.Interval = TimeSpan.FromSeconds(2);
                _docsTimer.Tick += DocsTimer_Tick;
            }

            if (!_docsTimer.IsEnabled)
                _docsTimer.Start();

            RefreshOpenDocuments();
        }

        private void StopDocumentsPolling()
        {
            if (_docsTimer.IsEnabled)
                _docsTimer.Stop();
        }

        /// <summary>
        /// Merges the fresh snapshot into Documents in place instead of replacing it, keeping row
        /// objects and the selection. Example: Documents [A, B, C] and snapshot [C, D, A]; B is
        /// removed giving [A, C]; C moves to index 0 giving [C, A]; D is inserted at index 1 giving
        /// [C, D, A]; A is already at index 2.
        /// </summary>
        private void ApplySnapshot(List<DocumentOption> snapshot)
        {
            // The selection is remembered by FullName, not by reference, because a row may be
            // removed and replaced during the merge.
            string? selectedKey = SelectedDocument?.FullName;

            // Rows that are no longer open are removed back to front, so RemoveAt does not shift
            // indexes still to be visited. Matching by FullName ignores case here and below.
            for (int i = Documents.Count - 1; i >= 0; i--)
            {
                var existing = Documents[i];
                if (!snapshot.Any(s => string.Equals(s.FullName, existing.FullName, StringComparison.OrdinalIgnoreCase))) Documents.RemoveAt(i);
            }

            for (int targetIndex = 0; targetIndex < snapshot.Count; targetIndex++)
            {
                var s = snapshot[targetIndex];
                var existing = Documents.FirstOrDefault(d => string.Equals(d.FullName, s.FullName, StringComparison.OrdinalIgnoreCase));

                // New documents are inserted at their snapshot position; the earlier removals and
                // moves ensure targetIndex is never past the end.
                if (existing == null)
                {
                    Documents.Insert(targetIndex, s);
                    continue;
                }

                // Existing rows get the new title and character count in place, so bound radio
                // buttons keep their state.
                existing.Title = s.Title;
                existing.CharCount = s.CharCount;

                int currentIndex = Documents.IndexOf(existing);
                if (currentIndex != targetIndex)
                    Documents.Move(currentIndex, targetIndex);
            }

            // If the selected document was closed, no row matches and SelectedDocument becomes
            // null; with no prior selection it is left as it is.
            if (!string.IsNullOrWhiteSpace(selectedKey))
            {
                SelectedDocument = Documents.FirstOrDefault(d => string.Equals(d.FullName, selectedKey, StringComparison.OrdinalIgnoreCase));
            }

            OnPropertyChanged(nameof(DocumentsCountText));
            OnPropertyChanged(nameof(HasDocuments));
        }

        /// <summary>
        /// The helper may change _currentModelId and either cached client through the refs and
        /// always sets _chat; a false result means no usable client.
        /// </summary>
        private bool EnsureChatClientForCurrentModel()
            => PageShared.EnsureChatClientForCurrentModel(_session, _shell, modelGemini, modelGpt, ref _currentModelId, ref _geminiClient, ref _gptClient, out _chat);

        /// <summary>
        /// async void timer handler, so failures are swallowed here to keep them from reaching the
        /// dispatcher; the old status then stays shown.
        /// </summary>
        private async void StatusTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                CurrentModelStatus = await PageShared.RefreshProviderStatusAsync(_session, _currentModelId, modelGemini, force: false);
            }
            catch (Exception)
            {
            }
        }

        private async void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!_modelSelectionReady)
                    return;

                // The model is chosen by a substring of the display name: "Google Gemini" contains
                // gemini and "OpenAI GPT" contains gpt; any other item is ignored.
                string? selected = ModelComboBox.SelectedItem as string;
                if (selected == null)
                    return;

                if (selected.Contains("gemini", StringComparison.OrdinalIgnoreCase))
                    _currentModelId = modelGemini;
                else if (selected.Contains("gpt", StringComparison.OrdinalIgnoreCase))
                    _currentModelId = modelGpt;
                else
                    return;

                // The choice is saved to the session before the client check, so the preference
                // persists even if the client cannot be created.
                _session.PreferredModelId = _currentModelId;
                CurrentModelName = (_currentModelId == modelGemini) ? AvailableModels[0] : AvailableModels[1];

                if (!EnsureChatClientForCurrentModel())
                    return;

                CurrentModelStatus = await PageShared.RefreshProviderStatusAsync(_session, _currentModelId, modelGemini, force: true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the engine launch at most once per page; later calls return at once. Failures are
        /// swallowed here, but DetectPartiesAndNavigateAsync awaits the same task again, which
        /// surfaces them there.
        /// </summary>
        private async void StartPythonWarmup()
        {
            if (_pythonWarmupTask != null) return;
            _pythonWarmupTask = PythonEntities.LaunchAsync();
            try { await _pythonWarmupTask; }
            catch (Exception) { }
        }

        private void LoadSelectedDocumentText()
        {
            if (_doc == null)
                throw new InvalidOperationException("No active Word document.");
            // Takes the whole document content text; a null result becomes an empty string, which
            // ConfirmButton_Click treats as an empty document.
            _input = _doc.Content.Text ?? "";
        }

        private async Task DetectPartiesAndNavigateAsync(CancellationToken ct)
        {
            StartPythonWarmup();
            if (_pythonWarmupTask != null && !_pythonWarmupTask.IsCompleted)
            {
                Status("Launching the engine…");
                // WhenAny with an endless delay tied to ct lets cancellation stop the wait without
                // cancelling the launch; the next line then throws OperationCanceledException.
                await Task.WhenAny(_pythonWarmupTask, Task.Delay(Timeout.Infinite, ct));
                ct.ThrowIfCancellationRequested();
            }
            // Awaiting the completed task again rethrows any launch failure, so a review does not
            // continue without the engine.
            if (_pythonWarmupTask != null) await _pythonWarmupTask;

            Status("Detecting parties…");
            var (two, entities) = await CoreApp.RunReviewStage_PreDetectPartiesAsync(_input, _chat, ct);

            _two = two;

            // A non-legal document type only raises a warning; the review still continues to party
            // selection.
            if (_two != null &&
                string.Equals(_two.DocType, "non_legal", StringComparison.OrdinalIgnoreCase))
            {
                _shell.ShowToast("This doesn’t look like a contract or legal document.\nLorradex is designed for reviewing contracts.",
                    ToastKind.Warning, 10);
            }

            _log?.MarkStep("detect_parties");

            // Party labels are built only when exactly two assignments were detected; otherwise
            // the next page gets an empty array.
            string[] options =
                (_two?.Assignments?.Count == 2)
                    ? CoreApp.BuildPartyOptionLabels(_two)
                    : Array.Empty<string>();

            BusyBar.Visibility = Visibility.Collapsed;
            // SelectedDocument is non-null here because ConfirmButton_Click checked it before
            // starting. The logger goes with the navigation and keeps recording the run.
            _shell.NavigateTo(new SelectPartyPage(_session, _shell, _two, entities, options, SelectedDocument!, _input, _currentModelId, SubscriptionStatus, _log));
        }

        /// <summary>
        /// True only when the exception's HResult equals one of these two fixed codes.
        /// </summary>
        private static bool IsWordBusy(System.Runtime.InteropServices.COMException ex)
            => ex.HResult == unchecked((int)0x80010001) || ex.HResult == unchecked((int)0x8001010A);

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.ContextMenu != null)
            {
                b.ContextMenu.PlacementTarget = b;
                // The menu opens to the left of the button that was clicked.
                b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
                b.ContextMenu.IsOpen = true;
            }
        }

        private void Subscription_Click(object sender, RoutedEventArgs e)
        {
            // The window is looked up at click time; when the page is not hosted in a ShellWindow
            // the click does nothing.
            if (Window.GetWindow(this) is not ShellWindow shell) return;
            shell.ShowOverlay(new SubscriptionPage(_session));
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is not ShellWindow shell) return;
            shell.ShowOverlay(new FeedbackPage(_session.Email));
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is not ShellWindow shell) return;
            shell.ShowOverlay(new AboutPage());
        }

        private void DocumentRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each radio button's DataContext is its DocumentOption row, which becomes the
            // selection.
            if (sender is RadioButton rb && rb.DataContext is DocumentOption opt)
                SelectedDocument = opt;
        }

        private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a review is already running.
            if (_continueCts != null) return;

            if (SelectedDocument == null)
            {
                _shell.ShowToast("Please select a document before continuing.", ToastKind.Info, 10);
                return;
            }

            // The token source is set before the usage check, so a second click while it runs is
            // ignored.
            var cts = _continueCts = new CancellationTokenSource();

            // The usage check awaits the billing task; when usage is refused, the token source is
            // released so a later click can try again.
            if (!await PageShared.EnsureUsageAllowedAsync(_session, _shell, _billingInitTask))
            {
                cts.Dispose();
                _continueCts = null;
                return;
            }

            // Each run gets a fresh logger; the previous run's logger is disposed first.
            _log?.Dispose();
            _log = ReviewRunLogger.Begin();

            try
            {
                SetBusy(busy: true);
                // Polling is paused while the review runs; every path that returns to the
                // selection view restarts it.
                StopDocumentsPolling();

                MainPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;

                DocNameText.Text = SelectedDocument!.Title;
                BusyBar.Visibility = Visibility.Visible;

                Status("Opening the document…");

                ActivateSelectedWordDocument();

                // Activation found no matching open document, so the selection view is restored;
                // the finally block still disposes the token source.
                if (_doc == null)
                {
                    _shell.ShowToast("Please make sure the selected Word document is open.", ToastKind.Error, 10);
                    BusyBar.Visibility = Visibility.Collapsed;
                    StatusPanel.Visibility = Visibility.Collapsed;
                    MainPanel.Visibility = Visibility.Visible;
                    StartDocumentsPolling();
                    return;
                }

                Status("Arranging windows…");
                // Word gets 66 percent of the work-area width and this window the rest.
                ArrangeAppAndWordSideBySide(0.66);

                Status("Loading text…");
                LoadSelectedDocumentText();

                // A blank or whitespace-only document is rejected before any model call.
                if (string.IsNullOrWhiteSpace(_input))
                {
                    _shell.ShowToast("This document appears to be empty. Please select a different document.",
                        ToastKind.Warning, 10);
                    BusyBar.Visibility = Visibility.Collapsed;
                    StatusPanel.Visibility = Visibility.Collapsed;
                    MainPanel.Visibility = Visibility.Visible;
                    StartDocumentsPolling();
                    return;
                }

                _log?.SetMeta("action", "Review");
                _log?.SetMeta("doc_chars", _input.Length.ToString());

                // Success ends in navigation to the party page, so the selection view is not
                // restored on this path.
                await DetectPartiesAndNavigateAsync(_continueCts.Token);
            }
            catch (TaskCanceledException tce)
            {
                _log?.Fail(tce);

                // SelectAnotherDocument_Click may have nulled the field, so this run's own source
                // tells a user cancel from a timeout.
                bool userCancelled = cts.IsCancellationRequested;
                Status(userCancelled ? "Review cancelled." : "Timeout: The service provider did not respond in time.");

                BusyBar.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Collapsed;
                MainPanel.Visibility = Visibility.Visible;
                StartDocumentsPolling();
            }
            catch (OperationCanceledException oce)
            {
                _log?.Fail(oce);

                _two = null;
                Status("Review cancelled.");

                BusyBar.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Collapsed;
                MainPanel.Visibility = Visibility.Visible;
                StartDocumentsPolling();
            }
            catch (Exception ex)
            {
                _log?.Fail(ex);

                _two = null;
                Status("Could not detect the two parties.");

                BusyBar.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Collapsed;
                MainPanel.Visibility = Visibility.Visible;
                StartDocumentsPolling();
            }
            finally
            {
                SetBusy(busy: false);

                // A review started after this one was cancelled keeps its own token source.
                cts.Dispose();
                // The field is cleared only if it still holds this run's source.
                if (_continueCts == cts) _continueCts = null;
            }
        }

        private async void SelectAnotherDocument_Click(object sender, RoutedEventArgs e)
        {
            // Asks first, because confirming cancels a running review and resets the view.
            var confirm = await _shell.ConfirmAsync(
                title: "Select another document?",
                message: "This will reset your current review session.",
                primaryText: "Select",
                secondaryText: "Cancel");

            if (!confirm) return;

            // Cancelling here makes the running review throw. The token source is then disposed
            // and nulled, so a new review can start while that one unwinds.
            if (_continueCts != null)
            {
                StatusText.Text = "Cancelling…";
                _continueCts.Cancel();
                _continueCts.Dispose();
                _continueCts = null;
            }

            // The selection view is restored right away, without waiting for the cancelled run to
            // unwind.
            BusyBar.Visibility = Visibility.Collapsed;
            StatusText.Text = "Ready";

            StatusPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;

            StartDocumentsPolling();
        }

        /// <summary>
        /// Only the model combo box is toggled; the other controls stay enabled while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ModelComboBox.IsEnabled = !busy;
        }

        private void Status(string text) => StatusText.Text = text;

        private void Logout_Click(object sender, RoutedEventArgs e)
            => _shell.LogoutWithConfirm();

        private static void ConfigureWordView(Microsoft.Office.Interop.Word.Application app)
        {
            // With no active Word window the view settings are left unchanged.
            Microsoft.Office.Interop.Word.Window? wordWindow = app.ActiveWindow;
            if (wordWindow == null) return;

            // Switches to print layout with page boundaries shown at 100 percent zoom.
            wordWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
            wordWindow.View.DisplayPageBoundaries = true;
            wordWindow.View.Zoom.Percentage = 100;
        }

        /// <summary>
        /// Win32 calls used to place Word's window, which WPF cannot move directly.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        private const int SW_RESTORE = 9;
        private const int SM_CXSIZEFRAME = 32;
        private const int SM_CYSIZEFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;
        private const int SM_CYPADDEDBORDER = 93;

        /// <summary>
        /// WPF places its own window in DIPs, but MoveWindow needs physical pixels. Example: a
        /// 1920-by-1040 DIP work area at 0,0 with ratio 0.66 and scale 1.5 gives Word 1267.2 DIP,
        /// which is 1901 px wide and 1560 px high; this window gets Left 1267.2 and Width 652.8
        /// DIP.
        /// </summary>
        private void ArrangeAppAndWordSideBySide(double wordWidthRatio = 0.66)
        {
            if (_doc == null) return;

            var wordApp = _doc.Application;
            var shell = (ShellWindow)Window.GetWindow(this)!;
            var wa = SystemParameters.WorkArea;

            double leftDip = wa.Left;
            double topDip = wa.Top;
            double heightDip = wa.Height;

            double wordWidthDip = wa.Width * wordWidthRatio;
            double appWidthDip = wa.Width - wordWidthDip;

            // The scale comes from this window's monitor and is used for Word's window as well.
            var dpi = VisualTreeHelper.GetDpi(shell);

            int leftPx = (int)Math.Round(leftDip * dpi.DpiScaleX);
            int topPx = (int)Math.Round(topDip * dpi.DpiScaleY);
            int heightPx = (int)Math.Round(heightDip * dpi.DpiScaleY);
            int wordWidthPx = (int)Math.Round(wordWidthDip * dpi.DpiScaleX);

            var wordWindow = wordApp.ActiveWindow;
            if (wordWindow == null) return;

            // Word's window is set to normal and restored with SW_RESTORE before moving, so a
            // maximized or minimized window takes the new bounds.
            wordWindow.WindowState = Microsoft.Office.Interop.Word.WdWindowState.wdWindowStateNormal;

            IntPtr hwnd = (IntPtr)wordWindow.Hwnd;

            ShowWindow(hwnd, SW_RESTORE);
            MoveWindow(hwnd, leftPx, topPx, wordWidthPx, heightPx, true);

            ConfigureWordView(wordApp);

            shell.WindowState = WindowState.Normal;
            shell.Left = leftDip + wordWidthDip;
            shell.Top = topDip;
            shell.Width = appWidthDip;
            shell.Height = heightDip;

            // Adds the sizing frame and padded border in pixels per side; for example 8 px at
            // scale 1.5 gives about 5.33 DIP, moving the window left by that and widening it by
            // twice that.
            int padX = GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
            int padY = GetSystemMetrics(SM_CYSIZEFRAME) + GetSystemMetrics(SM_CYPADDEDBORDER);

            double padXdip = padX / dpi.DpiScaleX;
            double padYdip = padY / dpi.DpiScaleY;

            shell.Left -= padXdip;
            shell.Width += (padXdip * 2);

            // Word is activated first and this window last, so the app ends up in front with
            // focus.
            wordApp.Activate();
            shell.Activate();
        }

        private async Task ShowUpdateToastOnceAsync()
        {
            try
            {
                // Waits until the dispatcher is idle and then a further 800 ms, so the toast
                // appears after the page has rendered.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Delay(800);

                var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                var result = await UpdateService.CheckForUpdatesAsync(PageShared.SharedHttpClient, UpdateInfoUrl, current);

                // A toast is shown only for an available update that reports a version.
                if (result.State != UpdateCheckState.UpdateAvailable || result.LatestVersion == null)
                    return;

                string notes = string.IsNullOrWhiteSpace(result.Notes) ? "" : ("\n\n" + result.Notes);

                _shell.ShowToast(
                    message: $"Update available: a new version ({result.LatestVersion}) is available.\n{notes}",
                    kind: ToastKind.Info,
                    seconds: 10,
                    onClick: () =>
                    {
                        if (!UpdateService.TryOpenUrl("https://lorradex.example/download", out _))
                        {
                            _shell.ShowToast("Could not open the download page.", ToastKind.Warning, 10);
                        }
                    },
                    actionText: "Visit website"
                );
            }
            catch
            {
            }
        }
    }
}
