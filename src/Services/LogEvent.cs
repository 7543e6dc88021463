/*
 * Immutable record holding one event's kind, time and optional payload values.
 */
using System;

namespace AionDropTracker.Services
{
    /// <summary>
    /// Omitted arguments default to empty text, zero amount and item, count one.
    /// </summary>
    public record LogEvent(
        LogEventKind Kind,
        DateTime When,
        string Text        = "",
        long Amount        = 0,
        int ItemId         = 0,
        int Count          = 1);
}
