/*
 * Tracks document-open transitions so that a deferred panel refresh is released through the
 * onFlushReady callback. Before events raise a suspend count and mark a flush as pending, and
 * After events lower the count. The pending flush fires when the last nested open finishes, when a
 * ready event arrives with no open in progress, or when a timeout passes after the last open
 * activity.
 */
using System;

#nullable enable

namespace PropertyTools.UI;

internal sealed class PropertyPanelTransitionTracker
{
    /// <summary>
    /// Time of the last Before or After open event, which TryFlushOnTimeout measures its quiet
    /// period from.
    /// </summary>
    private DateTime m_lastDocumentOpenActivityUtc;

    internal int DocumentOpenSuspendCount { get; private set; }

    internal bool WaitingForReadyAfterOpen { get; private set; }

    internal void NotifyDocumentOpen(EventTiming beforeOrAfter, Action<string> onFlushReady)
    {
        m_lastDocumentOpenActivityUtc = DateTime.UtcNow;
        if (beforeOrAfter == EventTiming.Before)
        {
            DocumentOpenSuspendCount++;
            WaitingForReadyAfterOpen = true;
            return;
        }

        // An After with no matching Before is ignored so the count never goes below zero; two
        // Befores then two Afters flush only on the second After.
        if (beforeOrAfter == EventTiming.After && DocumentOpenSuspendCount > 0)
        {
            DocumentOpenSuspendCount--;
            if (DocumentOpenSuspendCount == 0)
            {
                TryFlushDeferredRefreshWithoutReady(
                    "Document transition completed without waiting for ready event.",
                    onFlushReady);
            }
        }
    }

    internal void NotifyApplicationReady(EventTiming beforeOrAfter, Action<string> onFlushReady)
    {
        // Ready is ignored while any open is still running or when nothing is pending.
        if (beforeOrAfter != EventTiming.After || !WaitingForReadyAfterOpen || DocumentOpenSuspendCount > 0)
        {
            return;
        }

        TryFlushDeferredRefreshWithoutReady(
            "Ready event received; flushing deferred refresh after document transition.",
            onFlushReady);
    }

    internal bool TryFlushOnTimeout(TimeSpan timeout, Action<string> onFlushReady)
    {
        // With a two-second timeout and the last open activity three seconds ago, the pending
        // flush runs and true is returned.
        if (DocumentOpenSuspendCount == 0
            && WaitingForReadyAfterOpen
            && DateTime.UtcNow - m_lastDocumentOpenActivityUtc >= timeout)
        {
            TryFlushDeferredRefreshWithoutReady(
                "Refresh timer timeout elapsed while waiting for ready event; flushing deferred refresh.",
                onFlushReady);
            return true;
        }

        return false;
    }

    private void TryFlushDeferredRefreshWithoutReady(string reason, Action<string> onFlushReady)
    {
        if (!WaitingForReadyAfterOpen)
        {
            return;
        }

        // The flag is cleared before the callback runs, so a notification raised from inside the
        // callback finds nothing pending and cannot flush twice.
        WaitingForReadyAfterOpen = false;
        onFlushReady?.Invoke(reason);
    }
}

/// <summary>
/// Whether an Inventor event is raised before or after its action.
/// </summary>
internal enum EventTiming
{
    Before,
    After
}
