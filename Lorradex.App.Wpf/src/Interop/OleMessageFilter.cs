/*
 * Defines the COM IOleMessageFilter interface and a class that implements it, installing the
 * filter on the calling thread through CoRegisterMessageFilter. While the filter is installed,
 * outgoing COM calls that the callee rejects as busy are retried every 200 ms instead of failing.
 * Register installs a new instance and discards the previous filter, and Revoke passes null to
 * remove it. Register must run before the COM calls it should cover.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorradex.App.Wpf.Interop;

[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleMessageFilter
{
    [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
    [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
    [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
}

internal sealed class OleMessageFilter : IOleMessageFilter
{
    [DllImport("ole32.dll")] private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    public static void Register()
    {
        CoRegisterMessageFilter(new OleMessageFilter(), out _);
    }

    public static void Revoke()
    {
        CoRegisterMessageFilter(null, out _);
    }

    /// <summary>
    /// Returning 0 (SERVERCALL_ISHANDLED) accepts every incoming call whatever its type or caller.
    /// </summary>
    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) => 0;

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // Reject type 2 (SERVERCALL_RETRYLATER) means the callee is busy: retry after 200 ms. Any
        // other rejection returns -1, cancelling the call.
        if (dwRejectType == 2)
        {
            return 200;
        }

        return -1;
    }

    /// <summary>
    /// Returning 2 (PENDINGMSG_WAITDEFPROCESS) lets COM apply its default handling to window
    /// messages that arrive while a call is outstanding.
    /// </summary>
    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) => 2;
}
