/*
 * Possible outcomes of an update check, including invalid-response and network failures.
 */
namespace Lorradex.App.Wpf.Services;

public enum UpdateCheckState
{
    UpToDate,
    UpdateAvailable,
    InvalidResponse,
    NetworkError
}
