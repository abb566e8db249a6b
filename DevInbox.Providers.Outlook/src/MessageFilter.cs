using System.Runtime.InteropServices;

namespace DevInbox.Providers.Outlook;

/// <summary>
/// The OLE message filter of the COM thread: a call Outlook rejects because it is busy
/// (SERVERCALL_RETRYLATER) is retried every 250 ms for about 10 s; after that the call fails with
/// RPC_E_CALL_REJECTED, which Translate reports as "busy". Off Windows there is no COM, and
/// nothing is registered.
/// </summary>
internal sealed class MessageFilter : IOleMessageFilter
{
    private const int ServerCallIsHandled = 0;
    private const int ServerCallRetryLater = 2;
    private const int PendingMsgWaitDefProcess = 2;
    private const int RetryDelayMilliseconds = 250;
    private const int RetryLimitMilliseconds = 10_000;

    /// <summary>Registers a filter on the calling thread; true when one was registered.</summary>
    public static bool Register()
        => OperatingSystem.IsWindows() && CoRegisterMessageFilter(new MessageFilter(), out _) == 0;

    /// <summary>Takes back the filter that <see cref="Register"/> registered.</summary>
    public static void Revoke(bool registered)
    {
        if (registered) CoRegisterMessageFilter(null, out _);
    }

    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        => ServerCallIsHandled;

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        => dwRejectType == ServerCallRetryLater && dwTickCount < RetryLimitMilliseconds ? RetryDelayMilliseconds : -1;

    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        => PendingMsgWaitDefProcess;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter? newFilter, out IOleMessageFilter? oldFilter);
}

/// <summary>OLE's IMessageFilter, through which COM asks how to handle a call the server rejected.</summary>
[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleMessageFilter
{
    [PreserveSig]
    int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

    [PreserveSig]
    int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

    [PreserveSig]
    int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
}
