using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DevInbox.Providers.Outlook;

/// <summary>
/// The Outlook connection: its own COM thread, a work queue and the COM operations of the
/// provider. Every operation is queued by the caller and runs on the COM thread.
/// </summary>
public sealed partial class OutlookComConnection : IOutlookConnection
{
    /// <summary>
    /// Reads an attachment from its 1-based index in the item.
    /// </summary>
    public Task<byte[]> GetAttachmentAsync(string entryId, string? storeId, int index, CancellationToken ct)
        => RunAsync(() => WithItem(entryId, storeId, delegate (dynamic item)
        {
            object attachments = item.Attachments;
            try
            {
                var count = (int)((dynamic)attachments).Count;
                // The index is 1-based, so 0, a negative value or anything above Count is
                // rejected. With no attachments, every index fails.
                if (index < 1 || index > count)
                {
                    throw new OutlookException(UiText.Pick("Anhang nicht gefunden.", "Attachment not found."), null);
                }

                object attachment = ((dynamic)attachments).Item(index);
                try
                {
                    return AttachmentContent(attachment);
                }
                finally
                {
                    // Released innermost first, also when reading throws.
                    Release(attachment);
                }
            }
            finally
            {
                Release(attachments);
            }
        }), ct, "read attachment");


    public void Dispose()
    {
        // Items already queued still run before the loop ends. The thread is a background thread,
        // so a timed-out Join does not block process exit.
        _queue.CompleteAdding();
        Thread? thread;
        using (_startLock.EnterScope())
        {
            thread = _thread;
        }

        if (thread != null && !thread.Join(TimeSpan.FromSeconds(5)))
        {
            _logger.LogWarning("Outlook thread did not stop in time");
        }
    }

    // ---- Thread and queue -------------------------------------------------------------------

    private Task<T> RunAsync<T>(Func<T> work, CancellationToken ct, string operation)
    {
        EnsureThread();
        // Continuations run off the COM thread, so a caller awaiting this task can never hold up
        // the queue or make further COM calls from the STA.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                // Cancellation is only checked when the item is dequeued. Work that has already
                // started runs to the end.
                if (ct.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(ct);
                    return;
                }

                try
                {
                    tcs.TrySetResult(work());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(Translate(ex, operation));
                }
            }, ct);
        }
        catch (InvalidOperationException)
        {
            throw new ObjectDisposedException(nameof(OutlookComConnection));
        }

        // The caller can stop waiting here while the queued work still runs later. Its result is
        // then dropped.
        return tcs.Task.WaitAsync(ct);
    }

    private void EnsureThread()
    {
        using (_startLock.EnterScope())
        {
            if (_thread != null)
            {
                return;
            }

            _thread = new Thread(Run) { IsBackground = true, Name = "Outlook COM" };
            // The apartment must be set before Start. Every Outlook object lives in this STA and
            // is only used from this thread. Apartments exist on Windows only.
            if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }
    }

    private void Run()
    {
        // Registered before the first COM call so that calls Outlook rejects while busy go through
        // the filter. It is revoked only after Disconnect, so the final releases are still
        // covered.
        var filterRegistered = MessageFilter.Register();
        try
        {
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                work();
            }
        }
        finally
        {
            // Releasing here keeps the release on the thread that owns the objects, and it also
            // runs when a work item throws out of the loop.
            Disconnect();
            MessageFilter.Revoke(filterRegistered);
        }
    }

    // ---- Connection to Outlook --------------------------------------------------------------

    /// <summary>
    /// Attaches to the running Outlook or starts it. The "new Outlook" cannot be automated and
    /// therefore does not come into question.
    /// </summary>
    private void Connect(bool startOutlook)
    {
        if (_session != null)
        {
            return;
        }

        // A handed-in Application object (see the constructor) takes the place of the ProgID.
        var type = _createApplication is not null ? null : Type.GetTypeFromProgID("Outlook.Application")
                   ?? throw new OutlookException(UiText.Pick("Outlook (klassisch) ist nicht installiert. Das „neue Outlook“ erlaubt keinen Zugriff durch andere Programme.", "Outlook (classic) is not installed. The \"new Outlook\" does not allow access by other programs."), null);
        // Checked before CreateInstance, because CreateInstance would start Outlook on its own.
        var wasRunning = IsOutlookRunning();
        if (!wasRunning && !startOutlook)
        {
            throw new OutlookException(UiText.Pick("Outlook läuft nicht. Starten Sie Outlook oder aktivieren Sie in den Panel-Einstellungen „Outlook bei Bedarf starten“.", "Outlook is not running. Start Outlook or turn on \"Start Outlook if needed\" in the panel settings."), null);
        }

        try
        {
            _application = (_createApplication is not null ? _createApplication() : Activator.CreateInstance(type!))
                           ?? throw new OutlookException("Outlook.Application", null);
            _session = _application.GetNamespace("MAPI");
            // A running instance already has a logged-on session. Only a freshly started Outlook
            // needs a logon, with no dialog and no new session.
            if (!wasRunning)
            {
                _session.Logon(Type.Missing, Type.Missing, false, false);
            }
        }
        catch (COMException ex) when (ex.HResult == CoEServerExecFailure)
        {
            // 0x80080005 usually means that Outlook and Dev Inbox run with different rights
            // (one of them "as administrator").
            Disconnect();
            throw new OutlookException(UiText.Pick("Keine Verbindung zu Outlook. Laufen Outlook und Dev Inbox mit denselben Rechten (beide nicht „als Administrator“)?", "Cannot connect to Outlook. Do Outlook and Dev Inbox run with the same rights (neither \"as administrator\")?"), ex);
        }
        catch
        {
            // A partly built connection is dropped, so the next call starts again from a null
            // session.
            Disconnect();
            throw;
        }

        _logger.LogInformation("Connected to Outlook ({Mode})", wasRunning ? "running instance" : "started in the background");
    }

    /// <summary>
    /// Whether Outlook is already running. Then the session of that instance is used and
    /// no logon is made.
    /// </summary>
    private static bool IsOutlookRunning()
    {
        // Each Process holds a handle and is disposed. The array length is still valid afterwards.
        var processes = Process.GetProcessesByName("OUTLOOK");
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    private void Disconnect()
    {
        // Cached folder references belong to the session and must not outlive it.
        _folderRefs.Clear();
        Release(_session);
        Release(_application);
        _session = null;
        _application = null;
    }

    // ---- Error handling ---------------------------------------------------------------------

    /// <summary>
    /// Translates COM errors into expected exceptions and makes sure that lost
    /// COM objects are released and reacquired later.
    /// </summary>
    private Exception Translate(Exception ex, string operation)
    {
        string Disconnected()
        {
            return UiText.Pick(
                "Die Verbindung zu Outlook wurde getrennt (Outlook beendet?).",
                "The connection to Outlook was lost (Outlook closed?).");
        }

        switch (ex)
        {
            // Already translated exceptions and cancellations pass through unchanged, so nothing
            // is wrapped twice.
            case OutlookException:
            case OperationCanceledException:
                return ex;

            case Microsoft.CSharp.RuntimeBinder.RuntimeBinderException:
                // The installed Outlook does not know a member this version uses.
                return new OutlookException(UiText.Pick("Outlook unterstützt diesen Zugriff nicht: ", "Outlook does not support this access: ") + ex.Message, ex);

            // The proxy is dead, so the connection is dropped and the next Connect reacquires it.
            case InvalidComObjectException:
                Disconnect();
                return new OutlookException(Disconnected(), ex);
        }

        switch (ex.HResult)
        {
            case RpcSServerUnavailable or RpcSCallFailed or CoEObjNotConnected or RpcEDisconnected:
                _logger.LogInformation("Outlook connection lost (0x{HResult:X8})", ex.HResult);
                Disconnect();
                return new OutlookException(Disconnected(), ex);

            // Busy is not a lost connection, so the session is kept for a later retry.
            case RpcECallRejected:
                return new OutlookException(
                    UiText.Pick(
                        "Outlook ist beschäftigt (z. B. ist ein Dialog geöffnet). Es wird später erneut versucht.",
                        "Outlook is busy (e.g. a dialog is open). It will be tried again later."),
                    ex);

            case EAbort:
                return new OutlookException(UiText.Pick("Outlook hat den Zugriff abgelehnt.", "Outlook denied the access."), ex);

            case MapiENetworkError or MapiEFailOneProvider:
                // A mailbox Outlook cannot open right now (online archive, team mailbox it does not
                // cache) - not a connection problem.
                _logger.LogInformation("Outlook {Operation} failed: a mailbox could not be opened (0x{HResult:X8})", operation, ex.HResult);
                return new OutlookException(
                    UiText.Pick(
                        "Outlook kann dieses Postfach gerade nicht öffnen (z. B. ein Online-Archiv oder ein Team-Postfach, das Outlook nicht zwischenspeichert). Prüfen Sie, ob es in Outlook selbst geöffnet werden kann, oder geben Sie für ein Team-Postfach seine E-Mail-Adresse ein.",
                        "Outlook cannot open this mailbox right now (e.g. an online archive or a team mailbox that Outlook does not cache). Check whether it opens in Outlook itself, or enter the e-mail address of a team mailbox."),
                    ex);
        }

        if (ex is COMException)
        {
            _logger.LogInformation("Outlook {Operation} failed (0x{HResult:X8})", operation, ex.HResult);
            return new OutlookException($"Outlook: {ex.Message}", ex);
        }

        // Non-COM exceptions are returned unchanged.
        return ex;
    }
}
