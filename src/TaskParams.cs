/*
 * Plain settable properties with no checks. CreateTask fires the task once at StartTime plus
 * Delay, parses ExeArgs for the registry key to create, and uses Elevation both as the principal
 * and to choose HKLM ("SYSTEM") or HKCU.
 */
using System;

namespace Evritra.SystemNotificationPlugin
{
    /// <summary>
    /// What SysTaskScheduler.CreateTask needs to register one scheduled task
    /// </summary>
    internal class TaskParams
    {
        public string TaskName { get; set; }

        public string TaskDescription { get; set; }

        public string ExecutablePath { get; set; }

        public string ExeArgs { get; set; }

        public string Elevation { get; set; }

        public DateTime StartTime { get; set; }

        public TimeSpan Delay { get; set; }

        public TimeSpan RandomDelay { get; set; }

        public int RepetitionCount { get; set; }
    }
}
