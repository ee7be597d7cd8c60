/*
 * Toast severity levels with explicit values from 0 (Info) to 3 (Error).
 */
namespace Lorradex.App.Wpf;

public enum ToastKind
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
