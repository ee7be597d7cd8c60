/*
 * Shows the running app's version when the page loads, sends three link buttons to the system's
 * default URL handler, and closes the overlay through the hosting ShellWindow.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Lorradex.App.Wpf.Pages;

public partial class AboutPage : Page
{
    private const string TermsUrl = "https://app-vendor.example/terms";
    private const string PrivacyUrl = "https://app-vendor.example/privacy";
    private const string WebsiteUrl = "https://app-vendor.example";

    public AboutPage()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version
                ?? Assembly.GetExecutingAssembly().GetName().Version;
        if (version is not null)
            VersionText.Text = $"version {version.Major}.{version.Minor}.{version.Build}";
        else
            VersionText.Text = "";
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e) => CloseOverlay();

    private void Terms_Click(object sender, RoutedEventArgs e) => OpenUrl(TermsUrl);
    private void Privacy_Click(object sender, RoutedEventArgs e) => OpenUrl(PrivacyUrl);
    private void Website_Click(object sender, RoutedEventArgs e) => OpenUrl(WebsiteUrl);

    private static void OpenUrl(string url)
    {
        // A failure to launch a handler is swallowed, so the click simply does nothing.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void CloseOverlay()
    {
        // Assumes the page sits inside a ShellWindow; in any other window the cast throws.
        var shell = (ShellWindow)Window.GetWindow(this)!;
        shell.HideOverlay();
    }
}
