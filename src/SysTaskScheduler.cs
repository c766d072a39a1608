using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.PluginUtilities;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Trigger = global::PluginUtilities.Trigger;

namespace Evritra.SystemNotificationPlugin
{
    /// <summary>
    /// Keeps the plugin's scheduled tasks in one Task Scheduler folder, and the state of each
    /// task's run in the task's registry key.
    /// </summary>
    internal class SysTaskScheduler
    {
        private const string NextRunTime = "NextRunTime";

        private readonly PluginHostInvokerV1 _pluginHost;

        private readonly string _folderPath;

        public SysTaskScheduler(PluginHostInvokerV1 pluginHost, string folderPath)
        {
            _pluginHost = pluginHost;
            _folderPath = folderPath;
        }

        /// <summary>
        /// Registers a one-time task and creates the registry key that its arguments name
        /// </summary>
        public void CreateTask(TaskParams taskParams)
        {
            using (TaskService taskService = new TaskService())
            {
                TaskFolder folder = taskService.GetFolder(_folderPath) ?? taskService.RootFolder.CreateFolder(_folderPath, null, false);
                TaskDefinition definition = taskService.NewTask();
                definition.RegistrationInfo.Description = taskParams.TaskDescription;
                definition.Principal.UserId = taskParams.Elevation;
                definition.Principal.LogonType = TaskLogonType.ServiceAccount;
                definition.Triggers.Add(new TimeTrigger
                {
                    StartBoundary = taskParams.StartTime + taskParams.Delay,
                    RandomDelay = taskParams.RandomDelay
                });
                definition.Actions.Add(new ExecAction(taskParams.ExecutablePath, taskParams.ExeArgs));
                folder.RegisterTaskDefinition(taskParams.TaskName, definition);
            }
            // ExeArgs ends with the key's full name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...\<TaskName>
            string keyName = taskParams.ExeArgs.Substring(taskParams.ExeArgs.IndexOf(' ') + 1);
            BaseKey(taskParams.Elevation).CreateSubKey(keyName.Substring(keyName.IndexOf('\\') + 1)).Close();
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "task created: " + taskParams.TaskName + " at " + (taskParams.StartTime + taskParams.Delay));
        }

        /// <summary>
        /// A task in the folder has this trigger as its description
        /// </summary>
        public bool TaskAlreadyExists(Trigger trigger)
        {
            string description = JsonConvert.SerializeObject(trigger);
            using (TaskService taskService = new TaskService())
            {
                TaskFolder folder = taskService.GetFolder(_folderPath);
                return folder != null && folder.Tasks.Any(task => task.Definition.RegistrationInfo.Description == description);
            }
        }

        /// <summary>
        /// Task name to description, for the enabled tasks in the folder
        /// </summary>
        public Dictionary<string, string> EnabledTasks()
        {
            Dictionary<string, string> tasks = new Dictionary<string, string>();
            using (TaskService taskService = new TaskService())
            {
                TaskFolder folder = taskService.GetFolder(_folderPath);
                if (folder != null)
                {
                    foreach (Task task in folder.Tasks)
                    {
                        if (task.Enabled)
                        {
                            tasks[task.Name] = task.Definition.RegistrationInfo.Description;
                        }
                    }
                }
            }
            return tasks;
        }

        public void RunTask(string name)
        {
            using (TaskService taskService = new TaskService())
            {
                taskService.GetTask(_folderPath + "\\" + name).Run();
            }
        }

        /// <summary>
        /// The run's time has passed and no send was recorded for it; a task whose trigger time
        /// had passed before it was made has DateTime.MinValue here.
        /// </summary>
        public bool IsActionMissed(string keyPath, string elevation)
        {
            DateTime? next = ReadNextRunTime(keyPath, elevation);
            return next.HasValue && next.Value != DateTime.MaxValue && next.Value <= DateTime.Now;
        }

        /// <summary>
        /// A send was recorded and no run of the task is left
        /// </summary>
        public bool HasTaskAlreadyRun(string keyPath, string elevation)
        {
            return ReadNextRunTime(keyPath, elevation) == DateTime.MaxValue;
        }

        /// <summary>
        /// Records a successful send: NextRunTime becomes nextRunTime or, when that is empty, the
        /// task's next run after the one sent, DateTime.MaxValue when none is left.
        /// </summary>
        public void RecordTaskNextRunTime(string keyPath, string elevation, string taskName, string nextRunTime)
        {
            if (!DateTime.TryParse(nextRunTime, out DateTime next))
            {
                next = DateTime.MaxValue;
                using (TaskService taskService = new TaskService())
                {
                    Task task = taskService.GetTask(_folderPath + "\\" + taskName);
                    DateTime taskNext = task == null ? DateTime.MinValue : task.NextRunTime;
                    if (taskNext > DateTime.Now && taskNext > (ReadNextRunTime(keyPath, elevation) ?? DateTime.MinValue))
                    {
                        next = taskNext;
                    }
                }
            }
            using (RegistryKey key = BaseKey(elevation).CreateSubKey(keyPath))
            {
                key.SetValue(NextRunTime, next.ToString("o"), RegistryValueKind.String);
            }
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "next run time recorded for " + taskName + ": " + next);
        }

        private static DateTime? ReadNextRunTime(string keyPath, string elevation)
        {
            using (RegistryKey key = BaseKey(elevation).OpenSubKey(keyPath))
            {
                if (key != null && DateTime.TryParse(key.GetValue(NextRunTime) as string, out DateTime next))
                {
                    return next;
                }
            }
            return null;
        }

        private static RegistryKey BaseKey(string elevation)
        {
            return elevation == "SYSTEM" ? Registry.LocalMachine : Registry.CurrentUser;
        }
    }
}
