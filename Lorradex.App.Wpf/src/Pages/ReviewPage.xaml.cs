/*
 * Runs the review screen for one Word document. It shows the important terms the AI found for the
 * chosen party and links each term to a prefixed bookmark in the open document. It offers
 * highlighting, longer explanations, redrafting as tracked changes and drafting a new clause. A
 * review comes in through the constructor and is applied on Loaded; switching party or retrying
 * re-reads the document text with tracked deletions skipped, runs a new review and replaces the
 * term list, which removes the previous run's bookmarks and starts a background prefetch that
 * tries to bookmark every term. Word COM calls from the async handlers are serialized through
 * _wordOpGate, while _reviewCts, _draftCts and _bookmarkCts cancel review, draft and prefetch
 * work, with _reviewCts also marking a review as running. Model choice and highlight color are
 * written back to the session, and a five-minute timer refreshes the provider status on display.
 */
using Google.Apis.Auth.OAuth2;
using Lorradex.App.Wpf.Services;
using Lorradex.Core;
using Microsoft.Office.Interop.Word;
using OpenAI.Chat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;
using Window = System.Windows.Window;
using WinControls = System.Windows.Controls;

namespace Lorradex.App.Wpf.Pages;

public partial class ReviewPage : WinControls.Page, System.ComponentModel.INotifyPropertyChanged
{
    private readonly SessionService _session;
    private readonly ShellWindow _shell;
    private readonly TwoPartyResult _two;
    /// <summary>
    /// The document picked on the previous page; its Title fills the header and its FullName is
    /// used every time the Word document is re-activated.
    /// </summary>
    private readonly SelectDocumentPage.DocumentOption _selectedDocument;
    /// <summary>
    /// The document text the page was opened with; it never changes and feeds only the Draft tab,
    /// while reruns update _currentInput and _anchorInputText instead.
    /// </summary>
    private readonly string _input;
    /// <summary>
    /// Text that term sentences are located against in Word; it is set to the same text the latest
    /// review ran on, so bookmark lookups match what the model saw.
    /// </summary>
    private string _anchorInputText;
    /// <summary>
    /// Re-fetched by ActivateSelectedWordDocument before most Word work and set to null by
    /// HandleWordComException on a disconnect, so code checks it again after awaits.
    /// </summary>
    private Microsoft.Office.Interop.Word.Document? _doc;
    /// <summary>
    /// Set by MaybeWarnLegacyWordDocument; when true, Redraft uses the legacy tracked-diff routine.
    /// </summary>
    private bool _useLegacyTrackedDiff;
    private ReviewResult? _review;
    /// <summary>
    /// Observable copy of _review.Terms bound to TermsList; its indexes match the bookmark
    /// suffixes, and Tell me more updates both lists together.
    /// </summary>
    private ObservableCollection<ImportantTerm>? _terms;
    /// <summary>
    /// Set through EnsureChatClientForCurrentModel and passed to every backend call.
    /// </summary>
    private ChatClient? _chat;

    private const string modelGpt = "gpt-4o-mini";
    private const string modelGemini = "gemini-2.5-flash-lite";

    /// <summary>
    /// False until Page_Loaded has a chat client, so ModelComboBox_SelectionChanged ignores
    /// selection events raised while the page is being built.
    /// </summary>
    private bool _modelSelectionReady;
    private ChatClient? _gptClient;
    private ChatClient? _geminiClient;
    /// <summary>
    /// Non-null only while a review run is active; handlers test it as a busy marker as well as
    /// using it for cancellation.
    /// </summary>
    private CancellationTokenSource? _reviewCts;
    private ReviewRunLogger? _log;
    /// <summary>
    /// Replaced on each Generate or Regenerate click, which cancels a draft still waiting on the
    /// backend.
    /// </summary>
    private CancellationTokenSource? _draftCts;
    /// <summary>
    /// Cleared while radio IsChecked values are set from code, so PartyRadio_Checked does not treat
    /// them as user choices.
    /// </summary>
    private bool _partySelectionReady;
    /// <summary>
    /// 0 or 1, indexing _two.Assignments; stays null when the party panel could not be filled, and
    /// then RerunReviewTryAgain does nothing.
    /// </summary>
    private int? _selectedPartyIndex;
    private string? _chosenPartyName;
    private string? _chosenRole;

    private string _currentInput = "";

    /// <summary>
    /// Serializes Word COM access between async handlers that can interleave at their awaits.
    /// SemaphoreSlim is not reentrant, so code holding it must not call
    /// EnsureBookmarkForIndexAsync, GetTermSpanAsync or TermSpanHasTrackedRevisionsAsync, because
    /// each of these takes the gate itself, directly or through the bookmark step.
    /// </summary>
    private readonly SemaphoreSlim _wordOpGate = new(1, 1);

    // Bookmark naming is stored as raw names in the doc; we generate stable suffixes per term index.
    private string _bookmarkPrefix = $"LGM_RV_{Guid.NewGuid():N}"[..34]; // "LGM_RV_" + 27 hex = 34 chars
    // Cache original span text per index so Redraft can compare Original vs Current (tracked changes currently rendered).
    private readonly Dictionary<int, string> _originalSpanTextByIndex = new();

    // Until a preferred model is known, the selector uses this default.
    private string _currentModelId = modelGemini;

    /// <summary>
    /// Last successful draft; while it is blank, Regenerate and Insert stay disabled and Insert
    /// does nothing.
    /// </summary>
    private string _lastDraftClause = string.Empty;

    /// <summary>
    /// Ticks every five minutes from construction until Page_Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new();

    // --- Highlight toolbar state ---
    private bool _highlightOnExpand = true;

    /// <summary>
    /// Order matters: index 0 is shown for the Gemini model id and index 1 for the GPT id, and the
    /// selection handler maps back by searching the text for gemini or gpt.
    /// </summary>
    public ObservableCollection<string> AvailableModels { get; } = new(new[]
    {
        "Google Gemini",
        "OpenAI GPT"
    });

    private string _currentModelName = "";
    /// <summary>
    /// The bindable property setters skip equal values, so PropertyChanged fires only on real
    /// changes.
    /// </summary>
    public string CurrentModelName
    {
        get => _currentModelName;
        set
        {
            if (_currentModelName == value) return;
            _currentModelName = value;
            OnPropertyChanged(nameof(CurrentModelName));
        }
    }

    private string _currentModelStatus = "Unknown";
    public string CurrentModelStatus
    {
        get => _currentModelStatus;
        set
        {
            if (_currentModelStatus == value) return;
            _currentModelStatus = value;
            OnPropertyChanged(nameof(CurrentModelStatus));
        }
    }

    private string _subscriptionStatus = "";
    public string SubscriptionStatus
    {
        get => _subscriptionStatus;
        set
        {
            if (_subscriptionStatus == value) return;
            _subscriptionStatus = value;
            OnPropertyChanged(nameof(SubscriptionStatus));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Indexes of terms whose explanation has been expanded in this run; cleared whenever a new
    /// review result is applied.
    /// </summary>
    private readonly HashSet<int> _tellMeMoreUsedIndexes = new();
    private bool _isBookmarkPrefetching = false;
    private CancellationTokenSource? _bookmarkCts;

    /// <summary>
    /// Bindable flag set while StartBookmarkPrefetchAsync runs; StopBookmarkPrefetch also resets
    /// it.
    /// </summary>
    public bool IsBookmarkPrefetching
    {
        get => _isBookmarkPrefetching;
        set
        {
            if (_isBookmarkPrefetching == value) return;
            _isBookmarkPrefetching = value;
            OnPropertyChanged(nameof(IsBookmarkPrefetching));
        }
    }

    // --- Per-term highlight colors ---
    public sealed record HighlightSwatch(string Name, WdColorIndex ColorIndex, Brush Brush);

    /// <summary>
    /// Swatches offered in the color popup; SelectedHighlightBrush looks up its brush here by
    /// WdColorIndex.
    /// </summary>
    public ObservableCollection<HighlightSwatch> HighlightSwatches { get; } = new(new[]
    {
        new HighlightSwatch("Yellow", WdColorIndex.wdYellow, new SolidColorBrush(Color.FromRgb(255, 255, 0))),
        new HighlightSwatch("Bright Green", WdColorIndex.wdBrightGreen, new SolidColorBrush(Color.FromRgb(0, 255, 0))),
        new HighlightSwatch("Turquoise", WdColorIndex.wdTurquoise, new SolidColorBrush(Color.FromRgb(0, 255, 255))),
        new HighlightSwatch("Gray", WdColorIndex.wdGray25, new SolidColorBrush(Color.FromRgb(192, 192, 192))),
    });

    /// <summary>
    /// Gray until Page_Loaded restores the saved value from the session.
    /// </summary>
    private WdColorIndex _selectedHighlightColor = WdColorIndex.wdGray25;

    /// <summary>
    /// Changing the index also raises SelectedHighlightBrush, because that brush is derived from
    /// it.
    /// </summary>
    public WdColorIndex SelectedHighlightColor
    {
        get => _selectedHighlightColor;
        set
        {
            if (_selectedHighlightColor == value) return;
            _selectedHighlightColor = value;
            OnPropertyChanged(nameof(SelectedHighlightColor));
            OnPropertyChanged(nameof(SelectedHighlightBrush));
        }
    }

    /// <summary>
    /// Falls back to Transparent when the color has no swatch. Page_Loaded accepts any defined
    /// WdColorIndex, so a saved value such as wdRed would show as Transparent here while Word still
    /// highlights in red.
    /// </summary>
    public Brush SelectedHighlightBrush =>
        HighlightSwatches.FirstOrDefault(s => s.ColorIndex == SelectedHighlightColor)?.Brush ?? Brushes.Transparent;

    private void HighlightColorBtn_Click(object sender, RoutedEventArgs e) =>
        HighlightColorPopup.IsOpen = true;

    /// <summary>
    /// Unchecking the toggle on close keeps the button matched to the popup however the popup was
    /// dismissed.
    /// </summary>
    private void HighlightColorPopup_Closed(object? sender, EventArgs e) =>
        HighlightColorBtn.IsChecked = false;

    private void HighlightSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch button carries its HighlightSwatch in Tag; the chosen index is stored on the
        // session as an int so Page_Loaded can restore it.
        if (sender is WinControls.Button btn && btn.Tag is HighlightSwatch swatch)
        {
            SelectedHighlightColor = swatch.ColorIndex;
            _session.PreferredHighlightColorIndex = (int)SelectedHighlightColor;
            HighlightColorPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Stores the review handed over by the previous page and sets up state, but does no Word or AI
    /// work; that waits for Page_Loaded.
    /// </summary>
    public ReviewPage(
        SessionService session,
        ShellWindow shell,
        TwoPartyResult two,
        SelectDocumentPage.DocumentOption selectedDocument,
        string input,
        string chosenPartyName,
        string chosenRole,
        string currentModelId,
        string subscriptionStatus,
        ReviewResult? review)
    {
        _session = session;
        _shell = shell;
        _two = two;
        _selectedDocument = selectedDocument;
        _input = input;
        _currentInput = input;
        _anchorInputText = input;
        _chosenPartyName = chosenPartyName;
        _chosenRole = chosenRole;

        // Model id precedence: the session preference if it names one of the two supported models,
        // then the id passed in, then Gemini. For example, a null preference with currentModelId
        // "gpt-4o-mini" gives GPT, and an unknown id with no preference gives Gemini.
        if (_session.PreferredModelId == modelGemini ||
            _session.PreferredModelId == modelGpt)
        {
            _currentModelId = _session.PreferredModelId!;
        }
        else if (currentModelId == modelGemini ||
                 currentModelId == modelGpt)
        {
            _currentModelId = currentModelId;
        }
        else
        {
            _currentModelId = modelGemini;
        }
        // Writes the resolved id back, so the session holds the id actually in use.
        _session.PreferredModelId = _currentModelId;
        SubscriptionStatus = subscriptionStatus;

        // Named controls such as DocNameText and the party radios exist only after
        // InitializeComponent, so every line below that touches them must follow it.
        InitializeComponent();
        DataContext = this;

        // Use the review result passed in. No fallback call here.
        _review = review;

        CurrentModelName = _currentModelId == modelGemini
            ? AvailableModels[0]
            : AvailableModels[1];
        _modelSelectionReady = false;

        DocNameText.Text = _selectedDocument.Title;

        // Populate Party into left panel (A/B) — suppress selection handling while populating.
        _partySelectionReady = false;
        PopulatePartyPanel();
        // Turned on only after population, so Checked events from here on count as user choices.
        _partySelectionReady = true;

        // Disables Regenerate and Insert at the start, because no draft exists yet.
        SetDraftBusy(false);

        Loaded += Page_Loaded;
        Unloaded += Page_Unloaded;

        _statusTimer.Interval = TimeSpan.FromMinutes(5);
        _statusTimer.Tick += StatusTimer_Tick;
        _statusTimer.Start();
    }

    /// <summary>
    /// Fills both party rows and checks the radio for _chosenPartyName. Detaching the handlers
    /// first also stops a second subscription if this runs again. The handlers are reattached only
    /// when exactly two assignments and a non-empty role list exist; otherwise the radios stay
    /// disabled and show dashes.
    /// </summary>
    private void PopulatePartyPanel()
    {
        // Avoid re-entrancy while programmatically setting radio state.
        Party1Radio.Checked -= PartyRadio_Checked;
        Party2Radio.Checked -= PartyRadio_Checked;

        Party1NameText.Text = "—";
        Party1RoleText.Text = "—";
        Party2NameText.Text = "—";
        Party2RoleText.Text = "—";

        Party1Radio.IsEnabled = false;
        Party2Radio.IsEnabled = false;

        if (_two?.Assignments is { Count: 2 } && _two.RoleTaxonomy is { Count: > 0 })
        {
            var first = _two.Assignments[0];
            var second = _two.Assignments[1];
            Party1NameText.Text = first.PartyName;
            // A role index outside the taxonomy shows a dash instead of throwing.
            Party1RoleText.Text = (first.RoleIndex >= 0 && first.RoleIndex < _two.RoleTaxonomy.Count)
                ? _two.RoleTaxonomy[first.RoleIndex]
                : "—";
            Party2NameText.Text = second.PartyName;
            Party2RoleText.Text = (second.RoleIndex >= 0 && second.RoleIndex < _two.RoleTaxonomy.Count)
                ? _two.RoleTaxonomy[second.RoleIndex]
                : "—";

            Party1Radio.IsEnabled = true;
            Party2Radio.IsEnabled = true;

            // Case-insensitive match against the second party; any other name, null included,
            // selects the first party.
            var idx = string.Equals(_chosenPartyName, second.PartyName, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _selectedPartyIndex = idx;
            Party1Radio.IsChecked = (idx == 0);
            Party2Radio.IsChecked = (idx == 1);

            Party1Radio.Checked += PartyRadio_Checked;
            Party2Radio.Checked += PartyRadio_Checked;
        }
    }

    /// <summary>
    /// Async void handler, so its try/catch is the only place failures surface; any exception shows
    /// an error toast whose Try again action queues RerunReviewTryAgain.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Re-reads the preference so a value set on the session after construction takes
            // effect; otherwise the constructor's choice is stored.
            if (_session.PreferredModelId == modelGemini ||
                _session.PreferredModelId == modelGpt)
            {
                _currentModelId = _session.PreferredModelId!;
            }
            else
            {
                _session.PreferredModelId = _currentModelId;
            }

            CurrentModelName = _currentModelId == modelGemini
                ? AvailableModels[0]
                : AvailableModels[1];
            // Without a chat client the method stops here: no terms are applied, and model changes
            // stay ignored because _modelSelectionReady remains false.
            if (!EnsureChatClientForCurrentModel()) return;
            _modelSelectionReady = true;
            // Shows the cached provider status first; the timer and model changes refresh it
            // later.
            CurrentModelStatus = Lorradex.App.Wpf.Services.PageShared.GetCachedProviderStatus(_session, _currentModelId);

            // Restore persisted highlight color on page load.
            // Guard: only apply if the saved value is a known WdColorIndex.
            SelectedHighlightColor = Enum.IsDefined(typeof(WdColorIndex), _session.PreferredHighlightColorIndex)
                ? (WdColorIndex)_session.PreferredHighlightColorIndex
                : WdColorIndex.wdGray25;
            // Default to the Highlight tab on first load.
            MainTabs.SelectedIndex = 0;

            // Let the page render once before doing Word work.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            // Binds _doc to the open document; if it is null the legacy check is skipped, and
            // later Word actions try the activation again.
            ActivateSelectedWordDocument();
            // Warn early if the selected document is legacy Word format (helps avoid tracked-change/diff corruption confusion).
            if (_doc != null) MaybeWarnLegacyWordDocument();
            // A null review passed to the constructor reaches ApplyReviewResultToUi, which treats
            // it like an empty result and offers a retry.
            ApplyReviewResultToUi(_review!);
        }
        catch (Exception)
        {
            // Non-blocking: the page stays, and the review can be run again.
            _shell.ShowToast(
                "Could not review important terms for the selected party.\n\nPlease try again.",
                ToastKind.Error,
                120,
                () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast"))),
                "Try again");
        }
    }

    /// <summary>
    /// Cancels review, draft and prefetch work, removes this run's bookmarks from the document and
    /// releases the COM reference, swallowing errors along the way. Bookmarks are cleared before
    /// _doc is released because ClearReviewBookmarks needs the document.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _statusTimer.Stop();
        try { _reviewCts?.Cancel(); } catch { }
        _reviewCts?.Dispose();
        _reviewCts = null;
        try { _draftCts?.Cancel(); } catch { }
        _draftCts?.Dispose();
        _draftCts = null;

        StopBookmarkPrefetch();

        try { ClearReviewBookmarks(); } catch { }

        if (_doc != null)
        {
            try { Marshal.ReleaseComObject(_doc); } catch { } finally { _doc = null; }
        }
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu to its left, anchored to the button.
        if (sender is WinControls.Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Left;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void Subscription_Click(object sender, RoutedEventArgs e)
    {
        // Overlays are shown only when the page is hosted in a ShellWindow.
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

    /// <summary>
    /// Maps the chosen display text to a model id, stores it, rebuilds the chat client and
    /// refreshes the status. Ignored until Page_Loaded has finished and while a review is running.
    /// </summary>
    private async void ModelComboBox_SelectionChanged(object sender, WinControls.SelectionChangedEventArgs e)
    {
        if (!_modelSelectionReady) return;
        if (_reviewCts != null) return; // prevent double-entry while active review (ComboBox is disabled anyway)
        if (ModelComboBox.SelectedItem is not string selected) return;

        // Matching is by substring, so "Google Gemini" selects the Gemini id and "OpenAI GPT" the
        // GPT id; any other text changes nothing.
        if (selected.Contains("gemini", StringComparison.OrdinalIgnoreCase))
            _currentModelId = modelGemini;
        else if (selected.Contains("gpt", StringComparison.OrdinalIgnoreCase))
            _currentModelId = modelGpt;
        else
            return;

        _session.PreferredModelId = _currentModelId;

        CurrentModelName = _currentModelId == modelGemini
            ? AvailableModels[0]
            : AvailableModels[1];

        // If no client can be made, the status is not refreshed, though the preference has already
        // been saved.
        if (!EnsureChatClientForCurrentModel()) return;

        CurrentModelStatus = await Lorradex.App.Wpf.Services.PageShared.RefreshProviderStatusAsync(_session, _currentModelId, modelGemini, true);
    }

    /// <summary>
    /// Passes both cached client fields by ref so PageShared can set them; _chat receives the
    /// client for the current model.
    /// </summary>
    private bool EnsureChatClientForCurrentModel()
        => Lorradex.App.Wpf.Services.PageShared.EnsureChatClientForCurrentModel(
               _session, _shell, modelGemini, modelGpt, ref _currentModelId, ref _geminiClient, ref _gptClient, out _chat);

    /// <summary>
    /// Errors are swallowed, so a failed periodic refresh leaves the last status on screen. The
    /// timer passes false where a user's model change passes true.
    /// </summary>
    private async void StatusTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            CurrentModelStatus = await Lorradex.App.Wpf.Services.PageShared.RefreshProviderStatusAsync(_session, _currentModelId, modelGemini, false);
        }
        catch { }
    }

    private async void SelectAnotherDocument_Click(object sender, RoutedEventArgs e)
    {
        // After confirmation, cancels running work and navigates away; the rest of the cleanup
        // happens in Page_Unloaded.
        var ok = await _shell.ConfirmAsync(
            title: "Select another document?",
            message: "This will reset your current review session.",
            primaryText: "Select",
            secondaryText: "Cancel");
        if (!ok) return;
        try { _reviewCts?.Cancel(); } catch { }
        try { _draftCts?.Cancel(); } catch { }
        _shell.NavigateTo(new SelectDocumentPage(_session, _shell));
    }

    /// <summary>
    /// Handles a user switch to the other party: confirm, check usage and the document, then
    /// re-read the document and run a fresh review for the new party. Only Checked events arrive
    /// here, so the sender is the radio that just became selected.
    /// </summary>
    private async void PartyRadio_Checked(object? sender, RoutedEventArgs e)
    {
        if (!_partySelectionReady) return;
        if (_two?.Assignments == null || _two.Assignments.Count != 2) return;

        // Any sender other than Party1Radio counts as the second radio.
        var newIdx = (sender == Party1Radio) ? 0 : 1;
        if (_selectedPartyIndex == newIdx) return;

        var ok = await _shell.ConfirmAsync(
            title: "Change party?",
            message: "The AI will reanalyze the document and this will reset your current review session.",
            primaryText: "Change",
            secondaryText: "Cancel");

        // Usage and the open document are checked before the party changes, so a refused change
        // keeps the earlier party, which the shown terms belong to.
        ok = ok && await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask);
        // Short-circuits: the document is activated only after both the confirmation and the usage
        // check have passed.
        if (ok) ActivateSelectedWordDocument();
        if (ok && _doc == null)
        {
            _shell.ShowToast("Please make sure the selected Word document is open.", ToastKind.Warning);
            ok = false;
        }

        // On cancel or refusal the radios are reset with the flag off so setting IsChecked does
        // not re-enter this handler.
        if (!ok)
        {
            _partySelectionReady = false;
            Party1Radio.IsChecked = (_selectedPartyIndex == 0);
            Party2Radio.IsChecked = (_selectedPartyIndex == 1);
            _partySelectionReady = true;
            return;
        }

        _selectedPartyIndex = newIdx;
        var assignment = _two.Assignments[newIdx];
        _chosenPartyName = assignment.PartyName;
        // A role index out of range, or a missing taxonomy, falls back to the label "Selected
        // party".
        _chosenRole = (_two.RoleTaxonomy != null && assignment.RoleIndex >= 0 && assignment.RoleIndex < _two.RoleTaxonomy.Count)
            ? _two.RoleTaxonomy[assignment.RoleIndex]
            : "Selected party";

        // Cancels a run that may still hold the busy marker before the new one starts.
        if (_reviewCts != null)
        {
            try { _reviewCts.Cancel(); } catch { }
            _reviewCts.Dispose();
            _reviewCts = null;
        }
        _reviewCts = new CancellationTokenSource();
        SetReviewBusy(true);
        try
        {
            // The term panel is hidden rather than collapsed, while the status panel and progress
            // bar show.
            MainPanel.Visibility = Visibility.Hidden;
            StatusPanel.Visibility = Visibility.Visible;
            BusyBar.Visibility = Visibility.Visible;
            Status("Reviewing important terms…");
            _log = ReviewRunLogger.Begin();
            _log.SetMeta("source_page", "ReviewPage");
            _log.SetMeta("trigger", "party_switch");
            _log.SetMeta("party_role", _chosenRole);
            _log.SetMeta("model_selected", _currentModelId);
            // The review runs on the text as if tracked changes were accepted, and that same text
            // becomes the anchor for locating terms, so earlier redrafts are reviewed in their
            // revised form.
            _currentInput = await GetCurrentInputAsIfAcceptedAsync();
            _anchorInputText = _currentInput;
            var res = await Lorradex.App.Wpf.Services.PageShared.RunReviewWithOneFallbackAsync(
                _session, _currentInput, _chosenPartyName, _chosenRole,
                _currentModelId, modelGemini, modelGpt, _chat, _reviewCts.Token,
                (k, v) => _log?.SetMeta(k, v), null);
            ApplyReviewResultToUi(res);
            _log?.MarkStep("review_terms");
            _log?.Finish(); _log = null;
        }
        catch (TaskCanceledException)
        {
            // Timeout (not an explicit cancel): show a clear retry popup.
            if (_reviewCts?.IsCancellationRequested == false)
            {
                // A TaskCanceledException while the run's own token is not cancelled is logged as
                // a timeout and gets a retry toast; if the token was cancelled, the run ends
                // quietly. This clause must come before the OperationCanceledException clause,
                // since C# rejects a derived-type catch placed after its base type.
                _log?.Fail(new TimeoutException("Review timed out (TaskCanceledException)."));
                _shell.ShowToast(
                    "This is taking longer than expected.\n\nPlease try again.",
                    ToastKind.Error,
                    120,
                    () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast"))),
                    "Try again");
            }
            _log = null;
            Status("Ready.");
        }
        catch (OperationCanceledException)
        {
            // Other cancellations only update the status text, which the finally block then
            // overwrites with Ready.
            _log = null;
            Status("Review cancelled.");
        }
        catch (Exception ex)
        {
            _log?.Fail(ex);
            _log = null;
            _shell.ShowToast(
                "Could not review important terms for the selected party.\n\nPlease try again.",
                ToastKind.Error,
                120,
                () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast"))),
                "Try again");

            Status("Could not review important terms.");
        }
        finally
        {
            // Runs on every exit path: restores the panels, re-enables controls and drops the CTS
            // so _reviewCts is null again, which lets RerunReviewTryAgain and model changes
            // proceed.
            BusyBar.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            Status("Ready.");
            SetReviewBusy(false);
            _reviewCts?.Dispose();
            _reviewCts = null;
            _log = null;
        }
    }

    /// <summary>
    /// Locks controls during a run. On release, the party radios come back only for filled rows and
    /// the term actions only when the current review has terms; an empty result, for example,
    /// leaves Clear, Highlight and auto-highlight disabled.
    /// </summary>
    private void SetReviewBusy(bool busy)
    {
        ModelComboBox.IsEnabled = !busy;

        Party1Radio.IsEnabled = !busy && Party1NameText.Text != "—";
        Party2Radio.IsEnabled = !busy && Party2NameText.Text != "—";
        TermsList.IsEnabled = !busy;

        ClearBtn.IsEnabled = !busy && (_review?.Terms?.Count ?? 0) > 0;
        HighlightBtn.IsEnabled = !busy && (_review?.Terms?.Count ?? 0) > 0;
        AutoHighlightToggle.IsEnabled = !busy && (_review?.Terms?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Repeats the review for the party already selected, for the Try again toasts. Unlike a party
    /// switch it asks for no confirmation. It returns silently if a run is active, no party is
    /// selected or the page has been unloaded.
    /// </summary>
    private async Task RerunReviewTryAgain(string trigger)
    {
        if (_reviewCts != null) return; // already busy
        if (_two?.Assignments == null || _two.Assignments.Count != 2) return;
        if (_selectedPartyIndex == null) return;

        // Only re-run if still on the Review page.
        if (!IsLoaded) return;

        var assignment = _two.Assignments[_selectedPartyIndex.Value];
        _chosenPartyName = assignment.PartyName;
        _chosenRole = (_two.RoleTaxonomy != null && assignment.RoleIndex >= 0 && assignment.RoleIndex < _two.RoleTaxonomy.Count)
            ? _two.RoleTaxonomy[assignment.RoleIndex]
            : "Selected party";

        // Usage is checked before the CTS is created, so a refusal leaves no busy marker behind.
        if (!await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask))
            return;

        _reviewCts = new CancellationTokenSource();
        SetReviewBusy(true);
        try
        {
            MainPanel.Visibility = Visibility.Hidden;
            StatusPanel.Visibility = Visibility.Visible;
            BusyBar.Visibility = Visibility.Visible;
            Status("Reviewing important terms…");
            _log = ReviewRunLogger.Begin();
            _log.SetMeta("source_page", "ReviewPage");
            _log.SetMeta("trigger", trigger);
            _log.SetMeta("party_role", _chosenRole);
            _log.SetMeta("model_selected", _currentModelId);
            // Activation happens inside the try, so the early return when the document is missing
            // still runs the finally block and restores the UI.
            ActivateSelectedWordDocument();
            if (_doc == null)
            {
                _shell.ShowToast("Please make sure the selected Word document is open.", ToastKind.Warning); return;
            }
            _currentInput = await GetCurrentInputAsIfAcceptedAsync();
            _anchorInputText = _currentInput;
            var res = await Lorradex.App.Wpf.Services.PageShared.RunReviewWithOneFallbackAsync(
                _session, _currentInput, _chosenPartyName, _chosenRole,
                _currentModelId, modelGemini, modelGpt, _chat, _reviewCts.Token,
                (k, v) => _log?.SetMeta(k, v), null);
            ApplyReviewResultToUi(res);
            _log?.MarkStep("review_terms");
            _log?.Finish(); _log = null;
        }
        catch (TaskCanceledException)
        {
            // Timeout (not an explicit cancel): show a clear retry popup.
            if (_reviewCts?.IsCancellationRequested == false)
            {
                _log?.Fail(new TimeoutException("Review timed out (TaskCanceledException)."));
                _shell.ShowToast(
                    "This is taking longer than expected.\n\nPlease try again.",
                    ToastKind.Error,
                    120,
                    () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast_error"))),
                    "Try again");

            }
            _log = null;
            Status("Ready.");
        }
        catch (OperationCanceledException)
        {
            _log = null;
            Status("Review cancelled.");
        }
        catch (Exception ex)
        {
            _log?.Fail(ex);
            _log = null;
            _shell.ShowToast(
                "Could not review important terms for the selected party.\n\nPlease try again.",
                ToastKind.Error,
                120,
                () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast_error"))),
                "Try again");
            Status("Could not review important terms.");
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            Status("Ready.");
            SetReviewBusy(false);
            _reviewCts?.Dispose();
            _reviewCts = null;
            _log = null;
        }
    }

    /// <summary>
    /// Installs a review result as the current one. Every call clears per-run state and the
    /// previous run's bookmarks, even when the new result is empty. A non-empty result is copied
    /// into _terms and its first term is selected, and the rest of the setup waits until the
    /// ListBox has generated its item containers.
    /// </summary>
    private void ApplyReviewResultToUi(ReviewResult res)
    {
        _review = res;

        // Reset per-run UI state that should not leak across reruns.
        _tellMeMoreUsedIndexes.Clear();

        // Reset bookmark session state for a new review run.
        ResetBookmarkSession();

        // A null result or zero terms clears the list, disables the term actions and offers a
        // retry toast.
        if (_review?.Terms == null || _review.Terms.Count == 0)
        {
            TermsList.ItemsSource = null;
            ClearBtn.IsEnabled = false;
            HighlightBtn.IsEnabled = false;
            AutoHighlightToggle.IsEnabled = false;
            _shell.ShowToast(
                "The AI model returned no results.\n\nPlease try again.",
                ToastKind.Warning, 120,
                () => Dispatcher.BeginInvoke(new Action(async () => await RerunReviewTryAgain("retry_toast"))),
                "Try again");
            return;
        }

        _terms = new ObservableCollection<ImportantTerm>(_review.Terms);
        TermsList.ItemsSource = _terms;
        // Selecting index 0 matches ExpandTermAtIndex(0) and the prefetch, which both handle term
        // 0 first.
        TermsList.SelectedIndex = 0;
        ClearBtn.IsEnabled = true;
        HighlightBtn.IsEnabled = true;
        AutoHighlightToggle.IsEnabled = true;

        // Expand the first term once the containers exist, then prefetch bookmarks.

        if (TermsList.ItemContainerGenerator.Status == WinControls.Primitives.GeneratorStatus.ContainersGenerated)
            FinishApplyReviewResult();
        else
            TermsList.ItemContainerGenerator.StatusChanged += OnTermsContainerStatusChanged;
    }
    private void OnTermsContainerStatusChanged(object? s, EventArgs e)
    {
        // Ignores intermediate generator states and acts only on ContainersGenerated.
        if (TermsList.ItemContainerGenerator.Status == WinControls.Primitives.GeneratorStatus.ContainersGenerated)
            FinishApplyReviewResult();
    }

    private void FinishApplyReviewResult()
    {
        // Unsubscribes first so later generator status changes do not repeat the setup. The work
        // is queued at ContextIdle so layout has run before the first item is expanded, and the
        // prefetch is queued again at Background so it starts after that.
        TermsList.ItemContainerGenerator.StatusChanged -= OnTermsContainerStatusChanged;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Forces a layout pass so ContainerFromIndex can return the first item's container.
            TermsList.UpdateLayout();

            // Ensure the first visible item is the selected one, then expand it.
            TermsList.ScrollIntoView(TermsList.SelectedItem);
            ExpandTermAtIndex(0);

            // Build bookmark mapping in the background AFTER UI containers exist.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await StartBookmarkPrefetchAsync();
            }), DispatcherPriority.Background);
        }), DispatcherPriority.ContextIdle);
    }

    private static bool IsWordBusy(COMException ex)
    {
        // Transient rejections, for example while Word shows a modal dialog; callers treat these
        // as retry later, not as lost documents.
        var hr = unchecked((uint)ex.HResult);
        return hr == 0x80010001 || // RPC_E_CALL_REJECTED
               hr == 0x8001010A;   // RPC_E_SERVERCALL_RETRYLATER
    }

    private static bool IsWordDisconnected(COMException ex)
    {
        // Codes after which the document counts as gone; HandleWordComException drops _doc on
        // them.
        var hr = unchecked((uint)ex.HResult);
        return hr == 0x80010108 || // RPC_E_DISCONNECTED
               hr == 0x800706BA || // RPC_S_SERVER_UNAVAILABLE
               hr == 0x800A1066 || // Word: command failed
               hr == 0x800401E3;   // MK_E_UNAVAILABLE
    }

    private void HandleWordComException(COMException ex, string actionTitle)
    {
        // Checks run in order: the not-available code first, then busy, then disconnected, which
        // also nulls _doc so the next action re-activates the document; anything else gets a
        // generic warning.
        if (unchecked((uint)ex.HResult) == 0x800A11FD) // Word: method or property not available
        {
            _shell.ShowToast("Click back into the document text and try again.", ToastKind.Info);
            return;
        }

        if (IsWordBusy(ex))
        {
            _shell.ShowToast("Word is busy. Please try again in a moment.", ToastKind.Info);
            return;
        }

        if (IsWordDisconnected(ex))
        {
            _doc = null;
            _shell.ShowToast(
                "The selected Word document is no longer available (it may have been closed).\n\nPlease re-open it or select another document.",
                ToastKind.Warning);
            return;
        }

        _shell.ShowToast("Word reported an error. Please try again.", ToastKind.Warning);
    }

    private bool MaybeWarnLegacyWordDocument()
    {
        // Decides whether tracked diffs use the legacy routine, and warns when they do. The file
        // extension decides first, and Word's SaveFormat is read only when there is no extension.
        // For example, "contract.doc" sets the legacy flag and shows the warning, while
        // "contract.DOCX" does not, because the comparison ignores case.
        if (_doc == null) return false;

        var isModernWord = false;
        var path = "";
        // FullName can fail for some documents, so Name is used instead.
        try { path = _doc.FullName; } catch { path = _doc.Name ?? ""; }
        var ext = "";
        try { ext = System.IO.Path.GetExtension(path) ?? ""; } catch { ext = ""; }

        if (!string.IsNullOrWhiteSpace(ext))
        {
            isModernWord = ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".docm", StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Fallback for unsaved docs or picker quirks: SaveFormat 12 = docx, 13 = docm
            try
            {
                var fmt = (WdSaveFormat)_doc.SaveFormat;
                isModernWord = fmt == WdSaveFormat.wdFormatXMLDocument || fmt == WdSaveFormat.wdFormatXMLDocumentMacroEnabled;
            }
            catch (COMException cex) when (IsWordBusy(cex))
            {
                // Word can reject calls while a modal UI is open. Don't overwrite previous result.
                return _useLegacyTrackedDiff;
            }
            catch
            {
                // ignore
            }
        }

        // Any document not confirmed as .docx or .docm, including one whose SaveFormat read
        // failed, is treated as legacy.
        _useLegacyTrackedDiff = !isModernWord;

        if (_useLegacyTrackedDiff)
        {
            _shell.ShowToast(
                "Legacy Word format detected (not .docx/.docm).\n\nTracked AI edits may appear corrupted or apply with errors in this format.",
                ToastKind.Warning);
        }

        return _useLegacyTrackedDiff;
    }

    private void ClearBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clears highlights in the currently open document; Word errors become toasts.
        ActivateSelectedWordDocument();
        if (_doc == null) return;

        try
        {
            CoreApp.ClearHighlights(_doc);
        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Clear highlights");
        }
    }

    private async void HighlightBtn_Click(object sender, RoutedEventArgs e)
    {
        // Highlights every term in the selected color. Bookmarks are ensured first, outside the
        // gate, because EnsureBookmarkForIndexAsync takes _wordOpGate itself and the semaphore is
        // not reentrant. Then, under the gate, existing highlights are cleared and each bookmarked
        // range is colored.
        ActivateSelectedWordDocument();
        if (_doc == null || _terms == null || _terms.Count == 0) return;

        try
        {
            // Make sure every term has a bookmark before highlighting.
            for (int i = 0; i < _terms.Count; i++)
                await EnsureBookmarkForIndexAsync(i, CancellationToken.None);

            await _wordOpGate.WaitAsync();
            try
            {
                CoreApp.ClearHighlights(_doc);

                for (int i = 0; i < _terms.Count; i++)
                {
                    // Terms whose bookmark could not be created give null here and stay
                    // unhighlighted.
                    var r = TryGetBookmarkRange(i);
                    if (r == null) continue;
                    r.HighlightColorIndex = SelectedHighlightColor;
                }
            }
            finally { _wordOpGate.Release(); }

        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Highlight terms");
        }
        catch (Exception)
        {
            // Non-COM failures, including any from the bookmark pass, get a generic toast.
            _shell.ShowToast(
                "Could not highlight terms.",
                ToastKind.Error);
        }
    }


    public bool IsTellMeMoreUsed(ImportantTerm term)
    {
        // Looks the term up by instance through IndexOf; on a record collection that compares by
        // value, so two terms with identical fields resolve to the first one's index.
        if (_terms == null) return false;
        var idx = _terms.IndexOf(term);
        return idx >= 0 && _tellMeMoreUsedIndexes.Contains(idx);
    }

    private async void TellMeMoreBtn_Click(object sender, RoutedEventArgs e)
    {
        // Replaces a term's short explanation with a longer one from the backend, sending the
        // clause text from the term's span in Word.
        if (sender is not WinControls.Button btn || btn.DataContext is not ImportantTerm term) return;

        ActivateSelectedWordDocument();
        if (_doc == null || _review?.Terms == null || _terms == null) return;

        // Usage is checked before the button is disabled, so a refusal leaves the button enabled.
        if (!await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask))
            return;

        // The button stays disabled for the whole request, which blocks repeat requests for the
        // same term.
        btn.IsEnabled = false;
        try
        {
            var index = _terms.IndexOf(term);
            if (index < 0) return;

            var span = await GetTermSpanAsync(index, term, CancellationToken.None);
            if (span == null) return;

            // A cached entry wins over the live span, so after a redraft the expansion still
            // explains the pre-redraft wording.
            if (!_originalSpanTextByIndex.TryGetValue(index, out var originalText))
            {
                originalText = span.Text;
                _originalSpanTextByIndex[index] = originalText;
            }

            var expanded = await BackendProxy.ExpandTermExplanationAsync(
                originalText: originalText,
                shortExplanation: term.Explanation ?? string.Empty,
                partyName: _chosenPartyName ?? string.Empty,
                role: _chosenRole ?? string.Empty,
                chat: _chat);

            // A blank answer leaves the term unchanged and does not mark it as used.
            if (string.IsNullOrWhiteSpace(expanded)) return;

            _tellMeMoreUsedIndexes.Add(index);

            // ImportantTerm is a record, so with creates a new instance; replacing it by index in
            // the ObservableCollection raises a Replace change that refreshes the bound item, and
            // _review.Terms is kept in step.
            var updated = term with { Explanation = expanded };
            _terms[index] = updated;
            _review.Terms[index] = updated;
        }
        catch (Exception)
        {
            _shell.ShowToast("Could not fetch more detail for this term.", ToastKind.Error);
        }
        finally
        {
            // Only re-enable the button if it is still visible.
            if (btn.Visibility == Visibility.Visible)
                btn.IsEnabled = true;
        }
    }

    private async void RedraftBtn_Click(object sender, RoutedEventArgs e)
    {
        // Redrafts one term's span with the backend and writes the result back as tracked changes,
        // keeping the term's bookmark on the new range. Word steps run under _wordOpGate, but the
        // backend call runs outside it, so other Word actions are not held up while it waits.
        if (sender is not FrameworkElement source || source.DataContext is not ImportantTerm term) return;

        ActivateSelectedWordDocument();
        if (_doc == null || _terms == null) return;

        // Block AI if usage limit already exceeded (backup when called from elsewhere).
        if (!await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask))
            return;

        // If span already contains tracked changes, ask to accept first (so users don't stack AI diffs accidentally)
        var index = _terms.IndexOf(term);
        // A term not found in the list, or a span not found in Word, ends the click without a
        // message unless a COM error produced one.
        if (index < 0) return;

        var span = await GetTermSpanAsync(index, term, CancellationToken.None);
        if (span == null) return;

        // Revisions already in the span are accepted first, after confirmation, so the new diff is
        // computed against settled text.
        if (await TermSpanHasTrackedRevisionsAsync(span))
        {
            var accept = await _shell.ConfirmAsync(
                title: "Accept changes first",
                message: "This clause already contains tracked changes that should be accepted before redrafting again.\nAccept changes?",
                primaryText: "Accept & Redraft",
                secondaryText: "Cancel");
            if (!accept) return;

            await _wordOpGate.WaitAsync();
            try
            {
                span.Revisions.AcceptAll();
                // After AcceptAll the old range may have shifted, so the bookmark range is read
                // again, falling back to a range rebuilt from the span's current start and end.
                var refreshed = TryGetBookmarkRange(index);
                span = refreshed ?? _doc!.Range(span.Start, span.End);
                // Re-save bookmark after accept so the bookmark content is clean.
                UpsertBookmark(BookmarkNameForIndex(index), span);
            }
            catch (COMException ex)
            {
                HandleWordComException(ex, "Accept changes");
                return;
            }
            finally { _wordOpGate.Release(); }
        }

        // Notes are read from the same list item before its controls are disabled.
        var notes = TryGetNotesFromSameItem(source);
        // Disable actions inside this term while redraft applies
        var redraftBtn = source as WinControls.Button;
        var listItem = FindAncestor<WinControls.ListBoxItem>(source);
        var notesToggle = listItem != null ? FindDescendant<ToggleButton>(listItem, "NotesToggle") : null;
        // Previous enabled states are saved so the finally block restores them rather than forcing
        // them on.
        var prevBtnEnabled = redraftBtn?.IsEnabled ?? true;
        var prevNotesEnabled = notesToggle?.IsEnabled ?? true;
        if (redraftBtn != null) redraftBtn.IsEnabled = false;
        if (notesToggle != null) notesToggle.IsEnabled = false;

        try
        {
            string originalText;
            await _wordOpGate.WaitAsync();
            try
            {
                // The live text is cached only if this index has no earlier text, so the first
                // version seen is the one kept.
                originalText = span.Text;
                if (!_originalSpanTextByIndex.ContainsKey(index)) _originalSpanTextByIndex[index] = originalText;
            }
            finally
            {
                _wordOpGate.Release();
            }

            var revisedText = await BackendProxy.RedraftSpanAsync(
                originalClause: originalText,
                partyName: _chosenPartyName ?? string.Empty,
                role: _chosenRole ?? string.Empty,
                termExplanation: term.Explanation ?? string.Empty,
                userNotes: notes,
                chat: _chat);

            // A blank answer leaves the document untouched; the finally block still restores the
            // controls.
            if (string.IsNullOrWhiteSpace(revisedText)) return;

            await _wordOpGate.WaitAsync();
            // The no-op comparison only decides the info toast; the tracked diff below is applied
            // in both cases.
            try
            {
                // Friendly no-op toast when the AI returns effectively the same text
                if (string.Equals(NormalizeNoOpText(span.Text), NormalizeNoOpText(revisedText), StringComparison.Ordinal))
                    _shell.ShowToast("No changes needed here.", ToastKind.Info);

                // Apply as tracked change in the same range
                if (_useLegacyTrackedDiff)
                    WordHighlight.ApplyTrackedDiffLegacy(_doc, span, span.Text, revisedText);
                else
                    WordHighlight.ApplyTrackedDiff(_doc, span, span.Text, revisedText);

                span = _doc!.Range(span.Start, span.End);

                // Re-save so the bookmark covers the final committed range.
                UpsertBookmark(BookmarkNameForIndex(index), span);
            }
            finally
            {
                _wordOpGate.Release();
            }
        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Redraft");
        }
        catch (Exception)
        {
            _shell.ShowToast("Could not redraft this text.\n\nPlease try again.", ToastKind.Error);
        }
        finally
        {
            // Restore button state
            if (redraftBtn != null) redraftBtn.IsEnabled = prevBtnEnabled;
            if (notesToggle != null) notesToggle.IsEnabled = prevNotesEnabled;
        }
    }

    /// <summary>
    /// Returns the trimmed notes only when the item's NotesToggle is checked and its box holds
    /// non-blank text; otherwise null, and the redraft runs without notes.
    /// </summary>
    private static string? TryGetNotesFromSameItem(FrameworkElement source)
    {
        // source may be the Button inside the same term container
        var container = FindAncestor<WinControls.ContentPresenter>(source);
        if (container == null) return null;

        var notesToggle = FindDescendant<ToggleButton>(container, "NotesToggle");
        if (notesToggle?.IsChecked != true) return null;

        var box = FindDescendant<WinControls.TextBox>(container, "UserNotesBox");
        var txt = box?.Text?.Trim();
        return string.IsNullOrWhiteSpace(txt) ? null : txt;
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree for the first element of the type with the
    /// given name; the root itself is not tested. Only generated visuals are searched, so a
    /// template not yet applied yields null.
    /// </summary>
    private static TChild? FindDescendant<TChild>(DependencyObject root, string name)
        where TChild : FrameworkElement
    {
        if (root == null) return null;

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TChild fe && fe.Name == name)
                return fe;

            var found = FindDescendant<TChild>(child, name);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Walks up from the element (not counting it) and returns the nearest parent of the type, or
    /// null if none exists.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? child)
        where T : DependencyObject
    {
        while (child != null)
        {
            // VisualTreeHelper.GetParent accepts only visual objects, so other elements step up
            // through the logical tree.
            child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            if (child is T match) return match;
        }

        return null;
    }

    // ===== Draft Tab: AI drafts a NEW clause (tracked insert) =====

    private void SetDraftBusy(bool on)
    {
        // Generate is locked only while busy; Regenerate and Insert also need a non-blank previous
        // draft.
        DraftGenerateBtn.IsEnabled = !on;
        DraftRegenerateBtn.IsEnabled = !on && !string.IsNullOrWhiteSpace(_lastDraftClause);
        DraftInsertBtn.IsEnabled = !on && !string.IsNullOrWhiteSpace(_lastDraftClause);
    }

    /// <summary>
    /// Asks the backend for a new clause from the text the page was opened with plus the
    /// instructions, and stores the trimmed result. Cancellation is silent; other failures show a
    /// toast and keep the previous draft.
    /// </summary>
    private async Task DraftGenerateAsync(string instructions, CancellationToken ct)
    {
        SetDraftBusy(true);
        try
        {
            var clause = await BackendProxy.DraftNewClauseAsync(
                documentInput: _input,
                instructions: instructions ?? string.Empty,
                chat: _chat,
                ct: ct);

            // A null clause becomes empty, which disables Regenerate and Insert.
            _lastDraftClause = (clause ?? string.Empty).Trim();
            DraftResultBox.Text = _lastDraftClause;
            DraftInsertBtn.IsEnabled = !string.IsNullOrWhiteSpace(_lastDraftClause);
            DraftRegenerateBtn.IsEnabled = !string.IsNullOrWhiteSpace(_lastDraftClause);
        }
        catch (OperationCanceledException)
        {
            // Cancelled - no-op
        }
        catch (Exception)
        {
            _shell.ShowToast("Could not draft a clause.\n\nPlease try again.", ToastKind.Error);
        }
        finally
        {
            SetDraftBusy(false);
        }
    }

    private async void DraftGenerateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Instructions are required; blank input shows a hint and makes no backend call.
        var userInstructions = (DraftInstructionsBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(userInstructions))
        {
            _shell.ShowToast("Please provide instructions.", ToastKind.Info);
            return;
        }

        // Block AI if usage limit already exceeded.
        if (!await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask))
            return;

        // Cancelling the previous source ends a draft still in flight; DraftGenerateAsync swallows
        // its OperationCanceledException.
        _draftCts?.Cancel();
        _draftCts?.Dispose();
        _draftCts = new CancellationTokenSource();

        await DraftGenerateAsync(userInstructions, _draftCts.Token);
    }

    private async void DraftRegenerateBtn_Click(object sender, RoutedEventArgs e)
    {
        var userInstructions = (DraftInstructionsBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(userInstructions))
        {
            _shell.ShowToast("Please provide instructions.", ToastKind.Info);
            return;
        }

        // Block AI if usage limit already exceeded.
        if (!await Lorradex.App.Wpf.Services.PageShared.EnsureUsageAllowedAsync(_session, _shell, _session.BillingInitTask))
            return;

        _draftCts?.Cancel();
        _draftCts?.Dispose();
        _draftCts = new CancellationTokenSource();

        // Builds the rewrite prompt: the user's instructions, a blank line and a fixed rephrase
        // request, then "Clause to rephrase:" and the last draft. For example, "Make it mutual"
        // with a last draft "X shall notify Y." yields all four parts in that order.
        var regenInstructions =
            string.IsNullOrWhiteSpace(userInstructions)
                ? "Rephrase the clause below and try to improve it. Output ONLY the revised clause."
                : userInstructions + "\n\nRephrase the clause below and try to improve it. Output ONLY the revised clause.";

        if (!string.IsNullOrWhiteSpace(_lastDraftClause))
            regenInstructions += "\n\nClause to rephrase:\n" + _lastDraftClause;

        await DraftGenerateAsync(regenInstructions, _draftCts.Token);
    }

    private async void DraftInsertBtn_Click(object sender, RoutedEventArgs e)
    {
        // Inserts the last draft as a tracked insertion at Word's current selection, or at the
        // document end when there is no selection. Paragraph marks make the clause its own
        // paragraph, and the earlier TrackRevisions setting is put back afterwards.
        ActivateSelectedWordDocument();
        if (_doc == null) return;

        var clause = _lastDraftClause;
        if (string.IsNullOrWhiteSpace(clause)) return;

        await _wordOpGate.WaitAsync();
        try
        {
            var sel = _doc.Application?.Selection;
            var range = sel?.Range ?? _doc.Range(_doc.Content.End, _doc.Content.End);

            // Ensure at least one paragraph boundary
            if (!clause.EndsWith("\r")) clause += "\r";

            // A leading paragraph mark is added when the insertion point follows other text. For
            // example, right after "...term." the clause "Foo" becomes "\rFoo\r", while at the
            // document start or after a paragraph mark it stays "Foo\r".
            if (range.Start > _doc.Content.Start)
            {
                var prevChar = _doc.Range(range.Start - 1, range.Start).Text;
                if (!string.IsNullOrEmpty(prevChar) && prevChar != "\r")
                    clause = "\r" + clause;
            }

            // Tracking is forced on so the insertion shows as a revision, and the earlier setting
            // is restored in finally even if the insert fails.
            var prevTrack = _doc.TrackRevisions;
            _doc.TrackRevisions = true;
            try
            {
                // InsertAfter extends the range to cover the inserted text, which is what lets
                // range.End mark the caret position below.
                range.InsertAfter(clause);
            }
            finally
            {
                _doc.TrackRevisions = prevTrack;
            }

            // Move cursor to end of inserted text (the range now includes it)
            var insertedEnd = range.End;
            var after = _doc.Range(insertedEnd, insertedEnd);
            after.Select();
            // Scrolls Word's active window so the caret after the new clause is visible.
            _doc.Application.ActiveWindow.ScrollIntoView(after, true);
        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Insert drafted clause");
        }
        catch (Exception)
        {
            // Non-blocking
        }
        finally
        {
            // WaitAsync is called before the try, so this release runs only after the gate was
            // actually taken.
            _wordOpGate.Release();
        }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        _shell.LogoutWithConfirm();
    }

    private void Status(string text)
    {
        StatusText.Text = text;
    }

    private void ExpanderHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selects the term's list item on the preview event, so a click on an expander header
        // selects the term even when the header handles the click.
        if (sender is DependencyObject source)
        {
            var listBoxItem = FindAncestor<WinControls.ListBoxItem>(source);
            if (listBoxItem != null)
                listBoxItem.IsSelected = true;
        }
    }

    private void ExpandTermAtIndex(int index)
    {
        // Expands the term at the index if its container has been generated; otherwise nothing
        // happens.
        var container = TermsList.ItemContainerGenerator.ContainerFromIndex(index) as WinControls.ListBoxItem;
        if (container == null) return;

        var expander = FindDescendant<WinControls.Expander>(container, "TermExpander");
        if (expander != null) expander.IsExpanded = true;
    }
    private async void TermExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // Runs when a term is expanded by the user or by ExpandTermAtIndex: selects and shows the
        // item, finds the term's span in Word and, with auto-highlight on, makes it the only
        // highlight before scrolling Word to it and selecting it.
        if (sender is not WinControls.Expander exp) return;
        if (exp.DataContext is not ImportantTerm term) return;

        var item = FindAncestor<WinControls.ListBoxItem>(exp);
        if (item != null)
        {
            item.IsSelected = true;
            item.BringIntoView();
        }

        if (_doc == null || _terms == null) return;
        int index = _terms.IndexOf(term);
        if (index < 0) return;

        var r = await GetTermSpanAsync(index, term, CancellationToken.None);
        // _doc is checked again because GetTermSpanAsync re-activates the document and a
        // disconnect error clears it.
        if (r == null || _doc == null) return;

        try
        {
            await _wordOpGate.WaitAsync();
            try
            {
                // If auto-highlight is ON, replace prior highlights with the toolbar color + scroll.
                if (_highlightOnExpand)
                {
                    CoreApp.ClearHighlights(_doc);
                    r.HighlightColorIndex = SelectedHighlightColor;
                }

                WordHighlight.ScrollToRange(_doc, r, select: true);
            }
            finally
            {
                _wordOpGate.Release();
            }
        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Highlight term");
        }
    }

    /// <summary>
    /// Name is the run prefix plus "_T" and the zero-padded index: index 3 gives prefix + "_T03"
    /// (38 characters), and index 120 gives prefix + "_T120" (39), both within Word's 40-character
    /// bookmark name limit.
    /// </summary>
    private string BookmarkNameForIndex(int index) => $"{_bookmarkPrefix}_T{index:D2}";

    /// <summary>
    /// Resolves the document by full path on every call and overwrites _doc, which can leave it
    /// null.
    /// </summary>
    private void ActivateSelectedWordDocument()
        => _doc = Lorradex.App.Wpf.Services.PageShared.ActivateWordDocument(_selectedDocument.FullName);

    /// <summary>
    /// Removes this run's bookmarks (those carrying the current prefix). Best-effort: a bookmark
    /// Word refuses to delete stays behind, harmless under its unique prefix.
    /// </summary>
    private void ClearReviewBookmarks()
    {
        if (_doc == null) return;
        try
        {
            // Collected first, since deleting while enumerating the collection would skip some.
            var ours = new List<Bookmark>();
            foreach (Bookmark b in _doc.Bookmarks)
                if (b.Name.StartsWith(_bookmarkPrefix, StringComparison.OrdinalIgnoreCase)) ours.Add(b);
            foreach (var b in ours)
                b.Delete();
        }
        catch (COMException) { }
    }

    /// <summary>
    /// The range of the term's bookmark, or null when the bookmark does not exist or Word refuses.
    /// </summary>
    private Microsoft.Office.Interop.Word.Range? TryGetBookmarkRange(int index)
    {
        if (_doc == null) return null;
        var name = BookmarkNameForIndex(index);
        try
        {
            // Exists is tested first, so a missing name returns null instead of going through the
            // indexer.
            return _doc.Bookmarks.Exists(name) ? _doc.Bookmarks[name].Range : null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Points the named bookmark at the range, replacing a bookmark of that name.
    /// </summary>
    private void UpsertBookmark(string name, Microsoft.Office.Interop.Word.Range range)
    {
        if (_doc == null) return;
        // Any bookmark with the same name is deleted before adding. COM errors are not caught here
        // and reach the caller's handler.
        if (_doc.Bookmarks.Exists(name)) _doc.Bookmarks[name].Delete();
        _doc.Bookmarks.Add(name, range);
    }

    private void StopBookmarkPrefetch()
    {
        // Flag off, then cancel, then dispose and clear, so the next StartBookmarkPrefetchAsync
        // starts without an old source.
        IsBookmarkPrefetching = false;
        try { _bookmarkCts?.Cancel(); } catch { }
        _bookmarkCts?.Dispose();
        _bookmarkCts = null;
    }

    /// <summary>
    /// Prepares bookmarks for a new run: stops the prefetch, forgets cached original texts, deletes
    /// the bookmarks carrying the old prefix and only then picks a new prefix. Swapping the last
    /// two steps would leave the previous run's bookmarks in the document.
    /// </summary>
    private void ResetBookmarkSession()
    {
        // Stop any in-flight prefetch from a prior run.
        StopBookmarkPrefetch();

        _originalSpanTextByIndex.Clear();

        ActivateSelectedWordDocument();
        if (_doc != null)
        {
            // Remove previous run bookmarks (prefix-based).
            ClearReviewBookmarks();
        }

        // New prefix per run ensures no cross-run bookmark reuse.
        _bookmarkPrefix = $"LGM_RV_{Guid.NewGuid():N}"[..34];
    }

    /// <summary>
    /// Creates bookmarks for all terms in the background, term 0 first because it is the expanded
    /// one. Each step yields at Background priority to keep the UI responsive. Cancellation,
    /// including from a newer run's StopBookmarkPrefetch, ends it quietly, as does any error.
    /// </summary>
    private async Task StartBookmarkPrefetchAsync()
    {
        try
        {
            if (_terms == null || _terms.Count == 0) return;

            // The prefetch needs the document, so it quits when the term list is empty or no
            // document is open.
            ActivateSelectedWordDocument();
            if (_doc == null) return;

            // Cancel any prior prefetch; we always want the *latest* terms/doc mapping.
            StopBookmarkPrefetch();
            _bookmarkCts = new CancellationTokenSource();
            var ct = _bookmarkCts.Token;

            IsBookmarkPrefetching = true;

            // Prefetch the first (expanded) term first.
            await EnsureBookmarkForIndexAsync(0, ct);

            // Then prefetch the remaining terms (with yields so UI stays responsive).
            for (int i = 1; i < _terms.Count; i++)
            {
                // Cancellation is checked before each term as well as during the gate wait.
                ct.ThrowIfCancellationRequested();
                await EnsureBookmarkForIndexAsync(i, ct);
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the user reruns / switches.
        }
        catch (Exception)
        {
            // Bookmark prefetch is best-effort.
        }
        finally
        {
            IsBookmarkPrefetching = false;
        }
    }

    private async Task EnsureBookmarkForIndexAsync(int index, CancellationToken ct)
    {
        // Makes sure the term's bookmark exists, locating its sentence against _anchorInputText if
        // not. The existence check runs once outside the gate as a cheap early exit and again
        // inside it, because another caller may have created the bookmark while this one waited.
        // Out-of-range indexes, a missing document and a term that cannot be located return
        // without a bookmark.
        if (_doc == null || _terms == null) return;
        if (index < 0 || index >= _terms.Count) return;

        var bmName = BookmarkNameForIndex(index);

        // Fast path: bookmark already exists.
        try { if (_doc.Bookmarks.Exists(bmName)) return; } catch (COMException ex)
        {
            // If Word is busy, do not throw; prefetch is best-effort.
            if (!IsWordBusy(ex))
            {
                // A busy Word goes straight on to the gated attempt; other errors are reported,
                // and a disconnect ends the call.
                HandleWordComException(ex, $"Check bookmark '{bmName}'");
                if (_doc == null) return;
            }
        }

        // Waiting with the token lets a cancelled prefetch stop while queued behind other Word
        // work; the OperationCanceledException reaches the caller.
        await _wordOpGate.WaitAsync(ct);
        try
        {
            if (_doc == null) return;

            // Re-check inside the gate to avoid double-create.
            try { if (_doc.Bookmarks.Exists(bmName)) return; } catch (COMException ex)
            {
                // Inside the gate a busy Word ends this attempt without a toast, leaving the
                // bookmark for a later call.
                if (IsWordBusy(ex)) return;
                HandleWordComException(ex, $"Check bookmark '{bmName}' (gated)");
                return;
            }

            var term = _terms[index];

            Microsoft.Office.Interop.Word.Range? range = null;
            try
            {
                // Errors while locating the sentence are swallowed, leaving the term without a
                // bookmark; GetTermSpanAsync then tries a direct lookup.
                range = WordHighlight.GetSentenceRangeForTerm(_doc, _anchorInputText, term);
            }
            catch { }

            if (range == null) return;

            // Cache original text once per term (for this run).
            if (!_originalSpanTextByIndex.ContainsKey(index))
            {
                try { _originalSpanTextByIndex[index] = range.Text; } catch { }
            }

            try
            {
                // The bookmark keeps its own position in the document, so the local Range
                // reference is released right after the bookmark is saved.
                UpsertBookmark(bmName, range);
            }
            finally
            {
                // Release the COM range.
                try { Marshal.ReleaseComObject(range); } catch { }
            }
        }
        finally
        {
            _wordOpGate.Release();
        }
    }

    /// <summary>
    /// Resolves a term's Word range in three tiers: an existing bookmark, then creating the
    /// bookmark, then a direct sentence lookup. Returns null when no document is open, the term
    /// cannot be located or the last tier hits a COM error.
    /// </summary>
    private async Task<Microsoft.Office.Interop.Word.Range?> GetTermSpanAsync(int index, ImportantTerm term, CancellationToken ct)
    {
        ActivateSelectedWordDocument();
        if (_doc == null) return null;

        // 1) Prefer bookmark (fast, stable)
        var r = TryGetBookmarkRange(index);
        if (r != null) return r;

        // 2) Ensure bookmark exists (prefetch usually did this already)
        await EnsureBookmarkForIndexAsync(index, ct);
        r = TryGetBookmarkRange(index);
        if (r != null) return r;

        // 3) Fallback: recompute (slower)
        try
        {
            // This fallback range carries no bookmark, so the next call for the same term repeats
            // the lookup.
            return WordHighlight.GetSentenceRangeForTerm(_doc, _anchorInputText, term);
        }
        catch (COMException ex)
        {
            HandleWordComException(ex, "Locate term");
            return null;
        }
    }

    /// <summary>
    /// Reports whether the span holds tracked revisions; a COM error counts as none, and Redraft
    /// then goes ahead without asking to accept.
    /// </summary>
    private async Task<bool> TermSpanHasTrackedRevisionsAsync(Microsoft.Office.Interop.Word.Range span)
    {
        if (_doc == null) return false;
        await _wordOpGate.WaitAsync();
        try
        {
            return span.Revisions != null && span.Revisions.Count > 0;
        }
        catch (COMException)
        {
            return false;
        }
        finally { _wordOpGate.Release(); }
    }

    /// <summary>
    /// Gets a clean copy of the current input (with tracked changes treated as if accepted).
    /// </summary>
    private async Task<string> GetCurrentInputAsIfAcceptedAsync()
    {
        // With no document the text is empty, which then becomes both the review input and the
        // anchor.
        if (_doc == null) return string.Empty;
        await _wordOpGate.WaitAsync();
        try
        {
            var r = _doc.Content.Duplicate;
            r.ShowAll = false;
            // ShowAll leaves tracked deletions in Range.Text, so the text is read around each
            // deletion.
            var text = new StringBuilder();
            // at marks where unread text starts; delete revisions are sorted by start and the text
            // between them is joined. For example, with content 0–100 and deletions 10–20 and
            // 15–30, it appends 0–10 and moves to 20, skips appending for the second because 15 is
            // not past 20 but moves to 30, then appends 30–100.
            int at = r.Start;
            foreach (var deleted in r.Revisions.Cast<Revision>().Where(v => v.Type == WdRevisionType.wdRevisionDelete).Select(v => v.Range).OrderBy(v => v.Start))
            {
                if (deleted.Start > at) text.Append(_doc.Range(at, deleted.Start).Text);
                // Math.Max keeps an overlapping or nested deletion from moving the position
                // backwards, so no text is appended twice.
                at = Math.Max(at, deleted.End);
            }
            // Appends the tail after the last deletion; with no deletions this is the whole
            // content range's text, tracked insertions included.
            return text.Append(_doc.Range(at, r.End).Text).ToString();
        }
        finally { _wordOpGate.Release(); }
    }

    /// <summary>
    /// Auto-highlight starts on; the toggle only changes what TermExpander_Expanded does on later
    /// expansions.
    /// </summary>
    private void AutoHighlightToggle_Checked(object sender, RoutedEventArgs e) => _highlightOnExpand = true;
    private void AutoHighlightToggle_Unchecked(object sender, RoutedEventArgs e) => _highlightOnExpand = false;

    private static string NormalizeNoOpText(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        s = s.Replace("\r\n", "\n").Replace("\r", "\n");
        s = s.Replace("\a", ""); // end-of-cell Word mark
        s = s.Replace('\u00A0', ' '); // non-breaking spaces

        var sb = new StringBuilder(s.Length);
        bool lastWs = false;
        foreach (var ch in s)
        {
            // A newline is kept and resets the whitespace run, so a space right after a newline
            // survives as a single space.
            if (ch == '\n')
            {
                sb.Append('\n');
                lastWs = false;
                continue;
            }
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWs) sb.Append(' ');
                lastWs = true;
                continue;
            }
            // Characters below the space character that are not whitespace fall through every
            // branch and are dropped.
            if (ch >= ' ')
            {
                sb.Append(ch);
                lastWs = false;
            }
        }

        return sb.ToString().Trim();
    }

}
