/*
 * Downloads a JSON update manifest, parses its latest version and compares it with the running
 * version. The outcome is reported as an UpdateCheckResult instead of being thrown. UpdateInfo is
 * the manifest's shape, and TryOpenUrl launches a URL through the shell and returns any failure
 * message.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Lorradex.App.Wpf.Services;

/// <summary>
/// LatestVersion, DownloadUrl and Notes are set only for UpdateAvailable and UpToDate; ErrorMessage
/// is set only for InvalidResponse and NetworkError.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckState State,
    Version CurrentVersion,
    Version? LatestVersion,
    string? DownloadUrl,
    string? Notes,
    string? ErrorMessage);

public static class UpdateService
{
    public const string DownloadPageUrl = "https://app-vendor.example/download";

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        HttpClient http,
        string updateInfoUrl,
        Version currentVersion,
        CancellationToken ct = default)
    {
        // Every exception is returned instead of thrown: malformed JSON as InvalidResponse, any
        // other, including cancellation through ct, as NetworkError.
        try
        {
            var json = await http.GetStringAsync(updateInfoUrl, ct);
            // Case-insensitive matching lets both latestVersion and LatestVersion bind.
            var info = JsonSerializer.Deserialize<UpdateInfo>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A JSON null body, or a missing or blank latest version, counts as an invalid
            // response.
            if (info is null || string.IsNullOrWhiteSpace(info.LatestVersion))
            {
                return new UpdateCheckResult(
                    UpdateCheckState.InvalidResponse,
                    currentVersion,
                    null,
                    null,
                    null,
                    "Update info is missing.");
            }

            // Version.TryParse needs two to four numeric parts, so a value such as "1" or "v1.2"
            // is rejected.
            if (!Version.TryParse(info.LatestVersion, out var latest))
            {
                return new UpdateCheckResult(
                    UpdateCheckState.InvalidResponse,
                    currentVersion,
                    null,
                    null,
                    null,
                    "Latest version value is invalid.");
            }

            // The download link is always the fixed page constant; the manifest supplies no URL.
            var downloadUrl = DownloadPageUrl;
            // System.Version compares part by part, so 1.10.0 is newer than 1.9.5. A missing part
            // ranks below zero, so 1.2 is older than 1.2.0.
            if (latest > currentVersion)
            {
                return new UpdateCheckResult(
                    UpdateCheckState.UpdateAvailable,
                    currentVersion,
                    latest,
                    downloadUrl,
                    info.Notes,
                    null);
            }

            return new UpdateCheckResult(
                UpdateCheckState.UpToDate,
                currentVersion,
                latest,
                downloadUrl,
                info.Notes,
                null);
        }
        catch (JsonException ex)
        {
            return new UpdateCheckResult(
                UpdateCheckState.InvalidResponse,
                currentVersion,
                null,
                null,
                null,
                ex.Message);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(
                UpdateCheckState.NetworkError,
                currentVersion,
                null,
                null,
                null,
                ex.Message);
        }
    }

    public static bool TryOpenUrl(string url, out string? error)
    {
        error = null;
        try
        {
            // Unlike AboutPage's OpenUrl, a launch failure is handed back through error instead of
            // being discarded.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>
/// Deserialization target for the manifest; each property stays null when its key is absent.
/// </summary>
public sealed class UpdateInfo
{
    public string? LatestVersion { get; set; }

    public string? Notes { get; set; }
}
