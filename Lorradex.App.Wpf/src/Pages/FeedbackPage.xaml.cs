/*
 * Lets the user write a feedback message and POST it as JSON to the support API, optionally with
 * the tail of a local run log. Typing re-checks whether Send is enabled. Send sets a busy state
 * that locks the inputs, posts the message, then either swaps to a confirmation panel or shows an
 * error, and finally clears the busy state. The _busy flag is shared by SetBusy and
 * UpdateSendEnabled, so Send stays disabled while a request is in flight.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Lorradex.Core;

namespace Lorradex.App.Wpf.Pages;

public partial class FeedbackPage : Page
{
    /// <summary>
    /// Read on every access, so a changed setting takes effect on the next send.
    /// </summary>
    private static string SupportApiBaseUrl => AppSettings.Current.ApiBaseUrl;

    private readonly string? _email;
    private bool _busy;

    public FeedbackPage() : this(null) { }

    public FeedbackPage(string? email)
    {
        // A blank or whitespace-only email becomes null and is sent as a JSON null; any other
        // email is trimmed.
        _email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        InitializeComponent();
        UpdateSendEnabled();
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e) => CloseOverlay();

    private void GotItBtn_Click(object sender, RoutedEventArgs e) => CloseOverlay();

    private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSendEnabled();
        // Editing the message clears any earlier error or sending status.
        if (StatusText.Visibility == Visibility.Visible) StatusText.Visibility = Visibility.Collapsed;
    }

    private void UpdateSendEnabled()
    {
        if (_busy) { SendBtn.IsEnabled = false; return; }
        var text = (MessageBox.Text ?? "").Trim();
        SendBtn.IsEnabled = text.Length > 0;
    }

    private string GetLogPath()
    {
        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorradexApp");
        return Path.Combine(dataRoot, "logs", "review-runs.csv");
    }

    private static string? ReadLogTail(string path, int maxChars)
    {
        if (!File.Exists(path)) return null;
        var content = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(content)) return null;
        // Line endings are normalized first, so the character limit counts the text that is
        // actually sent; a 25,000-character log keeps its last 20,000 characters.
        content = content.Replace("\r\n", "\n");
        return content.Length <= maxChars ? content : content[^maxChars..];
    }

    private async void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        var message = (MessageBox.Text ?? "").Trim();
        if (message.Length == 0) return;

        SetBusy(true);
        SetStatus("Sending…", show: true);

        bool includeLog = IncludeLogCheck.IsChecked == true;
        string logPath = GetLogPath();

        try
        {
            // Log reading runs inside the try, so a file read error appears as a send failure
            // instead of escaping the async void handler.
            string? logTail = includeLog ? ReadLogTail(logPath, 20000) : null;
            var body = new
            {
                message,
                include_log = includeLog,
                email = _email,
                log_tail = logTail
            };
            // The anonymous type's property names become the JSON keys: message, include_log,
            // email and log_tail.
            var json = JsonSerializer.Serialize(body);

            using var http = new HttpClient();
            http.BaseAddress = new Uri(SupportApiBaseUrl);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The leading slash makes the path resolve from the host root, which drops any path
            // segment in the configured base URL.
            var response = await http.PostAsync("/support/feedback", content);

            if (response.IsSuccessStatusCode)
            {
                ComposePanel.Visibility = Visibility.Collapsed;
                SentPanel.Visibility = Visibility.Visible;
                SetStatus("", show: false);
            }
            else
            {
                SetStatus($"Failed to send (HTTP {(int)response.StatusCode}). Please try again.", show: true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Failed to send: " + ex.Message, show: true);
        }
        finally
        {
            // Also runs after a success, re-enabling the inputs and restoring the button label
            // while the compose panel stays hidden.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        MessageBox.IsEnabled = !busy;
        IncludeLogCheck.IsEnabled = !busy;
        BackBtn.IsEnabled = !busy;
        SendBtn.Content = busy ? "Sending…" : "Send feedback";
        UpdateSendEnabled();
    }

    private void SetStatus(string text, bool show)
    {
        StatusText.Text = text;
        StatusText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseOverlay()
    {
        var shell = (ShellWindow)Window.GetWindow(this)!;
        shell.HideOverlay();
    }
}
