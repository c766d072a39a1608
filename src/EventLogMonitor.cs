/*
 * Watches the System event log and runs the callback when a resume-from-sleep entry is written.
 * Init opens the log, subscribes OnEntryWritten and turns on event raising. Entries then arrive on
 * a thread chosen by EventLog, and OnEntryWritten filters them by source and instance id. Stop
 * switches the events off and disposes the log; its null check lets it run before Init or twice
 * without effect.
 */
using System;
using System.Diagnostics;
using Evritra.PluginUtilities;

namespace Evritra.SystemNotificationPlugin
{
    /// <summary>
    /// Watches the System event log and calls back when the system has resumed from sleep
    /// </summary>
    internal class EventLogMonitor
    {
        private const string PowerSource = "Microsoft-Windows-Power-Troubleshooter";

        private const long ResumeEventId = 1;

        private readonly PluginHostInvokerV1 _pluginHost;

        private readonly Action _callback;

        private EventLog _eventLog;

        public EventLogMonitor(PluginHostInvokerV1 pluginHost, Action callback)
        {
            _pluginHost = pluginHost;
            _callback = callback;
        }

        public void Init()
        {
            _eventLog = new EventLog("System");
            _eventLog.EntryWritten += OnEntryWritten;
            // Without this, EventLog never raises EntryWritten, even though the handler is
            // subscribed.
            _eventLog.EnableRaisingEvents = true;
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "watching the System event log");
        }

        public void Stop()
        {
            if (_eventLog != null)
            {
                // Raising is switched off before disposing so the handler is not called for later
                // entries; the null field makes a second Stop do nothing.
                _eventLog.EnableRaisingEvents = false;
                _eventLog.Dispose();
                _eventLog = null;
            }
        }

        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Both the source and the id must match, so an id-1 entry from another source, or
            // another id from this source, is ignored.
            if (e.Entry.Source == PowerSource && e.Entry.InstanceId == ResumeEventId)
            {
                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "system resumed, checking missed runs");
                _callback();
            }
        }
    }
}
