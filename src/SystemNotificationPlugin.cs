/*
 * Turns the time-based triggers in the device config policy into Windows scheduled tasks and
 * forwards each trigger's command to its target when the task fires. Init fetches the policy from
 * the host, and ConfigPolicyParser unwraps it and caches app settings. Each trigger gets a
 * GUID-named task that stores the trigger JSON as its description and passes a per-task HKLM key
 * to the executable. A registry monitor on that key's LastDate value calls RegChangeEventCallback,
 * which sends the command through HandleRegChange, or queues the task in _missedTasks while nobody
 * is logged in. A session-logon event from MessagePumpManager drains that queue, and
 * ProcessMissedTriggers re-runs tasks whose action was missed.
 */
namespace Evritra.SystemNotificationPlugin
{
    using global::PluginUtilities;
    using Evritra.PluginUtilities;
    using Evritra.Udc.ClientBroker.Dotnet;
    using Microsoft.Win32;
    using Microsoft.Win32.TaskScheduler;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using Task = System.Threading.Tasks.Task;
    using Trigger = global::PluginUtilities.Trigger;

    /// <summary>
    /// Is responsible for parsing the json received from host
    /// </summary>
    internal class ConfigPolicyParser
    {
        /// <summary>
        /// Holds the app_settings array of the last policy parsed without error; it stays null
        /// until ConfigParseToJson succeeds, and GetTriggersForId returns null while it is null.
        /// </summary>
        private JArray _appSettings;

        private readonly PluginHostInvokerV1 _pluginHost;

        /// <summary>
        /// Cache of deserialized app settings keyed by application id, filled on the first
        /// successful lookup so later calls skip the linear scan and re-deserialization.
        /// </summary>
        private Dictionary<string, AppSetting> _appSettingsDict = new Dictionary<string, AppSetting>();

        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="pluginHost"></param>
        public ConfigPolicyParser(PluginHostInvokerV1 pluginHost)
        {
            this._pluginHost = pluginHost;
        }

        /// <summary>
        /// Parses json and initializes _appSettings object
        /// </summary>
        /// <param name="configPolicy"></param>
        public void ConfigParseToJson(string configPolicy)
        {
            // A parse failure is only logged, so _appSettings keeps its previous value, which is
            // null on the first call.
            try
            {
                // The policy is wrapped three times: the host reply deserializes as Result, its
                // cppCliMessage.response.data is a JSON string, and that object's "configPolicy"
                // member is itself a JSON string that is parsed again. For example, data =
                // {"configPolicy":"{\"udc_config\":...}"} yields the inner udc_config object.
                JObject configPolicyObj = JObject.Parse(JObject.Parse(JsonConvert.DeserializeObject<Result>(configPolicy).cppCliMessage.response.data)["configPolicy"].Value<string>());
                // Any missing level in udc_config.config_policy.app_settings makes the indexer
                // return null, so the chain throws and falls into the catch below.
                this._appSettings = configPolicyObj["udc_config"]["config_policy"]["app_settings"].ToObject<JArray>();
            }
            catch (Exception e)
            {
                this._pluginHost.LogMessage((uint)LogLevel.ERROR, MethodBase.GetCurrentMethod().Name + "::exception thrown while parsing  : " + e.Message);
            }
        }

        /// <summary>
        /// Returns all timebased triggers from triggers
        /// </summary>
        /// <param name="triggers"></param>
        /// <returns></returns>
        public List<Trigger> GetTimeBasedTriggers(ref List<Trigger> triggers)
        {
            List<Trigger> timebasedTriggers = new List<Trigger>();
            // A null or empty input gives an empty list rather than null, so callers can always
            // take Count and enumerate the result.
            if (triggers != null && triggers.Count != 0)
            {
                foreach (Trigger trigger in triggers)
                {
                    // The match is exact and case-sensitive, so a trigger type of "TimeBased" is
                    // not selected.
                    if (trigger.TriggerType == "timebased")
                    {
                        timebasedTriggers.Add(trigger);
                    }
                }
            }
            return timebasedTriggers;
        }

        /// <summary>
        /// Returns all time based triggers of an app
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public List<Trigger> GetTimeBasedTriggers(string appId)
        {
            // GetTriggersForId may return null for an unknown id; the overload below turns that
            // into an empty list.
            List<Trigger> triggers = GetTriggersForId(appId);
            return GetTimeBasedTriggers(ref triggers);
        }

        /// <summary>
        /// Serializes the data object from policy
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SerializeData(Data data)
        {
            // A null Data yields an empty string plus an error log instead of the JSON text "null"
            // that SerializeObject would produce.
            if (data != null)
            {
                return JsonConvert.SerializeObject(data);
            }
            this._pluginHost.LogMessage((uint)LogLevel.ERROR, MethodBase.GetCurrentMethod().Name + ":: unable to serialize data");
            return "";
        }

        /// <summary>
        /// Returns all triggers that settings_id belongs to
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public List<Trigger> GetTriggersForId(string appId)
        {
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "GetTriggersForId : " + appId);
            if (_appSettings != null)
            {
                // A cached entry is returned without rescanning, so later changes to _appSettings
                // don't affect ids that were already looked up.
                if (_appSettingsDict.TryGetValue(appId, out AppSetting app))
                {
                    return app.Settings.General.Triggers;
                }
                // The scan stops at the first entry whose application_id matches, so with
                // duplicate ids only the first entry is used and cached.
                foreach (var appSetting in this._appSettings)
                {
                    JObject appSettingObj = (JObject)appSetting;
                    if (appSettingObj["application_id"].ToString() == appId)
                    {
                        app = JsonConvert.DeserializeObject<AppSetting>(appSettingObj.ToString());
                        _appSettingsDict[appId] = app;
                        _pluginHost.LogMessage((uint)LogLevel.DEBUG, "app settings found for appId : " + appId);

                        return app.Settings.General.Triggers;
                    }
                }
            }
            // This is reached both when no policy has been parsed and when no entry matches the
            // id; in both cases the caller receives null.
            this._pluginHost.LogMessage((uint)LogLevel.ERROR, MethodBase.GetCurrentMethod().Name + ":: appId not found");
            return null;
        }
    }

    /// <summary>
    /// External interface for system notification plugin
    /// </summary>
    public class SystemNotificationPlugin : IPluginV1
    {
        /// <summary>
        /// Application id used to pick this plugin's own entry out of the policy's app_settings in
        /// InitiateTimebasedTriggers.
        /// </summary>
        private static readonly string SystemPluginGuid = "7465B7C2-BECF-4079-B110-05862C08067B";

        private readonly PluginHostInvokerV1 _pluginHost;

        /// <summary>
        /// Each scheduled task runs this executable. The 64-bit process uses the System folder and
        /// the 32-bit process uses SystemX86, so both resolve to the same native path.
        /// </summary>
        private readonly string ExecutablePath = Environment.Is64BitProcess ? Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\drivers\\Evritra\\UDC\\Service\\UdcInfInstaller.exe" : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + "\\drivers\\Evritra\\UDC\\Service\\UdcInfInstaller.exe";

        /// <summary>
        /// Elevation passed both to task creation and to the scheduler's run-state checks, so the
        /// checks look at the same context the task runs in.
        /// </summary>
        private readonly string Elevation = "SYSTEM";

        /// <summary>
        /// HKLM key under which SetFirstRunTime stores FirstRunDate and each task gets a subkey
        /// named after the task; registry monitors watch the LastDate value in that subkey.
        /// </summary>
        private readonly string RegistryPath = "SOFTWARE\\Evritra\\UDC\\Plugins\\SystemNotificationPlugin";

        /// <summary>
        /// Task Scheduler folder that holds this plugin's tasks; StartRegMonitor joins it with a
        /// task name to look up the task's next run time.
        /// </summary>
        private readonly string SchedulerTasksPath = "Evritra\\UDC\\SystemNotificationPlugin";

        private static string processPath = Environment.Is64BitProcess ? Environment.GetFolderPath(Environment.SpecialFolder.System) : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

        private ConfigPolicyParser _configPolicy;

        private SysTaskScheduler _sysTaskScheduler;

        private MessagePumpManager _messagePumpManager;

        /// <summary>
        /// Guards _missedTasks, which is written by registry callbacks, by HandleRegChange and by
        /// the session-logon handler on different threads.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Names of tasks whose registry change arrived while no user was logged in; the logon
        /// handler replays and clears them.
        /// </summary>
        private HashSet<string> _missedTasks = new HashSet<string>();

        private EventLogMonitor _eventLogMonitor;

        /// <summary>
        /// One registry monitor per task name. StartRegMonitor consults it so a task never gets a
        /// second monitor, and Stop walks it to stop each monitor.
        /// </summary>
        private Dictionary<string, RegistryMonitorClass> _regMonitor = new Dictionary<string, RegistryMonitorClass>();

        // Define a dictionary to store mutexes for each task
        private Dictionary<string, Mutex> _mutexForTask = new Dictionary<string, Mutex>();

        // Define a lock object for mutex dictionary access
        private readonly object mutexLock = new object();

        //Define cancellation token for plugin thread
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        //Define a mutex to be locked when sending normal triggers
        private Mutex _sendToTarget = new Mutex();

        /// <summary>
        /// Parametrised constructor
        /// </summary>
        /// <param name="pluginHost"></param>
        public SystemNotificationPlugin(object pluginHost)
        {
            // The parser and the scheduler share the same host wrapper for logging and calls.
            this._pluginHost = new PluginHostInvokerV1(pluginHost);
            this._configPolicy = new ConfigPolicyParser(this._pluginHost);
            this._sysTaskScheduler = new SysTaskScheduler(this._pluginHost, SchedulerTasksPath);
        }

        /// <summary>
        /// Initializes the plugin
        /// </summary>
        public void Init()
        {
            /// sysTaskScheduling is started as separate 
            /// tasks.each task will send notify to host based on trigger
            SetFirstRunTime();
            // The reply to the status request is not used; only the device config reply below is
            // parsed.
            _pluginHost.Send("Get-UdcStatus", "dummy-data");
            string configPolicy = _pluginHost.Send("Get-DeviceConfig", "dummy-data");

            try
            {
                _configPolicy.ConfigParseToJson(configPolicy);

                // The event log monitor receives ProcessMissedTriggers as its callback, so
                // missed-task checks also run on the events it reports, not only at startup.
                this._eventLogMonitor = new EventLogMonitor(_pluginHost, ProcessMissedTriggers);
                this._eventLogMonitor.Init();

                // Scheduling runs on the thread pool without being awaited, so Init returns while
                // tasks are still being created; registry monitors start only after scheduling
                // completes.
                _ = Task.Run(() => InitiateTimebasedTriggers(SystemPluginGuid, cts.Token));

                // This startup pass runs against the tasks that already exist, because the
                // scheduling started just above may still be in progress.
                ProcessMissedTriggers();

                // The pump is created only once; Stop sets _messagePumpManager back to null, so a
                // later Init builds a fresh one.
                if (_messagePumpManager == null)
                {
                    _messagePumpManager = new MessagePumpManager();

                    // The handler must be attached before StartMessagePump, because the pump
                    // thread copies the SessionChanged delegate into its window when it starts;
                    // subscribers added afterwards would never be called.
                    _messagePumpManager.SessionChanged += (sender, e) =>
                    {
                        /// Check for missed tasks when user logs in

                        if (e.Reason == SessionChangeReason.SessionLogon)
                        {
                            lock (lockObj)
                            {
                                // Each missed name is looked up in the enabled tasks and the
                                // stored value is deserialized as the trigger. A task that is no
                                // longer enabled throws KeyNotFoundException, which is swallowed,
                                // so that task is dropped.
                                Dictionary<string, string> tasks = _sysTaskScheduler.EnabledTasks();
                                foreach (string missedTask in _missedTasks)
                                {
                                    Trigger triggerInfo;
                                    try
                                    {
                                        triggerInfo = JsonConvert.DeserializeObject<Trigger>(tasks[missedTask]);
                                        _ = Task.Run(() => HandleRegChange(triggerInfo, missedTask));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                // The set is cleared even for entries that failed above.
                                // HandleRegChange also removes its task on success, so a name may
                                // already be gone when that thread takes the lock.
                                _missedTasks.Clear();
                            }
                        }
                    };

                    _messagePumpManager.StartMessagePump(_pluginHost);
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Message pump started manually");
                }
            }
            catch (Exception ex)
            {
                this._pluginHost.LogMessage((uint)LogLevel.ERROR, "exception occured while initializing: " + ex.Message);
            }
        }

        /// <summary>
        /// Processes missed triggers
        /// </summary>
        private void ProcessMissedTriggers()
        {
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, ProcessMissedTriggers called");
            // Each enabled task gets its own thread, which may wait two minutes before running the
            // task, so tasks never queue behind one another.
            foreach (var task in _sysTaskScheduler.EnabledTasks())
            {
                string keyPath = RegistryPath + "\\" + task.Key;

                // Get the mutex for the task or create a new one if it doesn't exist
                Mutex taskMutex;
                // The per-task mutex is created once and reused across calls, so repeated calls
                // from startup and from the event log monitor share it.
                lock (mutexLock)
                {
                    // TryGetValue and Add run under mutexLock so that two concurrent calls can't
                    // both create a mutex for the same task.
                    if (!_mutexForTask.TryGetValue(task.Key, out taskMutex))
                    {
                        taskMutex = new Mutex();
                        _mutexForTask.Add(task.Key, taskMutex);
                    }
                }
                Thread backgroundThread = new Thread(() =>
                {
                    try
                    {
                        // Acquire the mutex for the task
                        if (taskMutex.WaitOne(0))
                        {
                            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, checking if action is missed for :{task.Key}");
                            if (this._sysTaskScheduler.IsActionMissed(keyPath, Elevation))
                            {
                                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, Action missed. Task will run after 2 mins for:{task.Key}");
                                try
                                {
                                    // The two-minute wait is cancelled through cts in Stop; Wait
                                    // then throws and the thread returns without running the task.
                                    Task.Delay(TimeSpan.FromMinutes(2), cts.Token).Wait();
                                }
                                catch
                                {
                                    return;
                                }
                                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, Registry changes got missed during device offline for the task :{task.Key}");
                                // The task runs through the scheduler rather than being sent
                                // directly, so its action fires again and sends the command
                                // through the normal registry-change path.
                                this._sysTaskScheduler.RunTask(task.Key);
                                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, Run task completed for :{task.Key}");
                            }
                            taskMutex.ReleaseMutex();
                        }
                        else
                        {
                            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, Lock already acquired by another thread to run task.. Do nothing");
                        }
                    }
                    catch (Exception ex)
                    {
                        _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception occured while acquiring lock " + ex.Message);
                    }
                });
                try
                {
                    // Only a failure to start the thread is caught here; exceptions inside the
                    // thread are caught and logged by the thread body.
                    backgroundThread.Start();
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception occured while running background thread for missed tasks " + ex.Message);
                }

            }
        }

        /// <summary>
        /// Recieve notifications from host
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public string OnNotification(string command, string data)
        {
            // Every host notification is answered with an empty string and otherwise ignored.
            return "";
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Stop()
        {
            // Cancelling first ends the pending two-minute and thirty-second waits, so those
            // threads stop instead of sending later.
            this.cts.Cancel();
            this.cts.Dispose();
            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "Stop message received by SystemNotificationPlugin");
            if (_messagePumpManager != null)
            {
                _messagePumpManager.StopMessagePump();
                // Clearing the reference lets a later Init create and start a new pump.
                _messagePumpManager = null;
            }

            if (_regMonitor != null)
            {
                foreach (var regMonitor in _regMonitor)
                {
                    // The null-conditional call skips any entry whose monitor is null.
                    regMonitor.Value?.Stop();
                }
            }
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Stopped all registry monitors.");

            this._eventLogMonitor.Stop();

            _sendToTarget.Dispose();
        }

        /// <summary>
        /// Declared async void, so no caller can observe its failures; the catch below is the only
        /// place they are logged.
        /// </summary>
        private async void InitiateTimebasedTriggers(string appId, CancellationToken token)
        {
            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, " InitiateTimebasedTriggers");
            try
            {
                List<Trigger> triggers = _configPolicy.GetTimeBasedTriggers(appId);
                // Cancellation is checked only once, before any scheduling; scheduling already
                // started still runs to completion.
                if (token.IsCancellationRequested) { return; }

                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "no of timebased triggers: " + triggers.Count);

                List<Task> taskArray = new List<Task>();
                foreach (Trigger trigger in triggers)
                {
                    // Triggers are scheduled in parallel, and WhenAll waits for all of them so the
                    // monitors below see every task that was created.
                    taskArray.Add(Task.Run(() => ScheduleTrigger(trigger)));
                }
                await Task.WhenAll(taskArray);

                // Monitors are started from the scheduler's enabled tasks, so they must start
                // after the tasks exist; a task created later gets a monitor only on the next
                // call.
                StartRegMonitor();
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception occured while initiating time based triggers " + ex.Message);
            }
        }


        private void ScheduleTrigger(Trigger trigger)
        {
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, trigger for: {trigger.TriggerAction.CmdParam.TargetName} oobe: {trigger.TriggerParam.Oobeproximity}");
            try
            {
                // A trigger already present in the scheduler is not recreated, so restarts do not
                // duplicate tasks; a creation failure is logged and the trigger left unscheduled.
                if (!_sysTaskScheduler.TaskAlreadyExists(trigger))
                {
                    // SetTaskParams throws for a bad trigger, for example an invalid Delay, and
                    // that exception lands in the catch below.
                    _sysTaskScheduler.CreateTask(SetTaskParams(trigger));
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage((uint)LogLevel.ERROR, "Exception occured while scheduling trigger " + ex.Message);
            }
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, TASK DONE");
        }

        /// <summary>
        /// Start reg monitoring
        /// </summary>
        private void StartRegMonitor()
        {
            RegistryKey regKey = null;
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, Inside monitor");

            // Set lastRunTime registry key with next run time
            foreach (var task in this._sysTaskScheduler.EnabledTasks())
            {
                // A task that is already monitored is skipped in full, including the NextRunTime
                // seeding below.
                if (_regMonitor.ContainsKey(task.Key))
                {
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, " reg monitoring already started for :" + task.Key);
                    continue;
                }
                RegistryMonitorClass.RegMonitorParams regParams = new RegistryMonitorClass.RegMonitorParams();
                // The hive is passed by name, such as HKEY_LOCAL_MACHINE, not as a key object.
                regParams.hive = Registry.LocalMachine.Name;
                string keyPath = RegistryPath + "\\" + task.Key;
                regParams.keyPath = keyPath;
                // The monitor watches only LastDate; a change to it triggers
                // RegChangeEventCallback with this task's name.
                regParams.valueName = "LastDate";
                regParams.callbackMethod = RegChangeEventCallback;

                RegistryMonitorClass regMonitor = new RegistryMonitorClass(regParams, this._pluginHost);
                // Start runs on the thread pool and is not awaited; the monitor is recorded in
                // _regMonitor right away so Stop can reach it.
                _ = Task.Run(() => regMonitor.Start());
                _regMonitor[task.Key] = regMonitor;

                // The key is opened writable because NextRunTime may be written below; it is
                // closed in the finally block.
                regKey = Registry.LocalMachine.OpenSubKey(keyPath, true);
                try
                {
                    // NextRunTime is seeded only when absent, from the scheduler's next run time
                    // for the task, and is stored as a current-culture date string.
                    if (regKey.GetValue("NextRunTime") == null)
                    {
                        using (TaskService taskService = new TaskService())
                        {
                            string taskPath = SchedulerTasksPath + "\\" + task.Key;
                            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Path is: " + taskPath);
                            Microsoft.Win32.TaskScheduler.Task taskToSet = taskService.GetTask(taskPath);
                            DateTime nextTime = taskToSet.NextRunTime;
                            if (taskToSet != null)
                            {
                                regKey.SetValue("NextRunTime", nextTime.ToString(), RegistryValueKind.String);
                                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Next run time first time is " + nextTime);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception occured while getting next run time of task: " + ex);
                }
                finally
                {
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                }
                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "reg monitoring started for :" + task.Key + " Hive :" + regParams.hive + " keypath :" + regParams.keyPath + " ValueName :" + regParams.valueName);
            }
        }

        /// <summary>
        /// Callback when reg value is changed and checks if user is logged in
        /// </summary>
        /// <param name="taskGuid"></param>
        public void RegChangeEventCallback(string taskGuid)
        {
            // With nobody logged in the command is deferred: the task is queued until the next
            // session logon, when the pump handler replays it.
            if (!IsUserLoggedIn())
            {
                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "user is not logged in hence add " + taskGuid + " to missed tasks");
                lock (lockObj)
                {
                    this._missedTasks.Add(taskGuid);
                }
            }
            else
            {
                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, $"Thread ID: {System.Threading.Thread.CurrentThread.ManagedThreadId}, reg value changed for:" + taskGuid);
                try
                {
                    // The trigger is recovered from the task's stored JSON, which SetTaskParams
                    // put in the task description; an unknown task name throws and is logged.
                    Dictionary<string, string> tasks = _sysTaskScheduler.EnabledTasks();
                    Trigger triggerInfo = JsonConvert.DeserializeObject<Trigger>(tasks[taskGuid]);
                    // Sending runs on the thread pool, so the registry monitor's callback returns
                    // right away while HandleRegChange waits for the send mutex.
                    _ = Task.Run(() => HandleRegChange(triggerInfo, taskGuid));
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception in RegChangeEventCallback:" + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the scheduled task parameters for a trigger
        /// </summary>
        /// <param name="trigger"></param>
        private TaskParams SetTaskParams(Trigger trigger)
        {
            TaskParams taskParams = new TaskParams();
            try
            {

                // A fresh GUID per task keeps names unique; the same GUID also names the task's
                // registry subkey through the argument line below.
                taskParams.TaskName = Guid.NewGuid().ToString();
                // The full trigger is kept as JSON in the description, which is where the registry
                // callback and logon handler read it back from.
                taskParams.TaskDescription = JsonConvert.SerializeObject(trigger);
                taskParams.ExecutablePath = ExecutablePath;
                // Registry.LocalMachine.ToString() yields the hive name, so the argument reads
                // -onscheduledtask HKEY_LOCAL_MACHINE\ followed by RegistryPath and the task's
                // GUID.
                taskParams.ExeArgs = "-onscheduledtask " + Registry.LocalMachine?.ToString() + "\\" + RegistryPath + "\\" + taskParams.TaskName;
                taskParams.Elevation = Elevation;
                // OOBE-proximity triggers count from the profile or audit-mode date; all others
                // count from the plugin's recorded first run date.
                taskParams.StartTime = isOobeSet(trigger) ? GetFirstRunDate() : PluginInstalledDate();
                taskParams.Delay = Delay(trigger);
                // Besides the policy delay, the scheduler adds up to one minute of random delay to
                // the start.
                taskParams.RandomDelay = TimeSpan.FromMinutes(1);
                taskParams.RepetitionCount = 0;
            }
            catch
            {
                // Partly filled params would schedule the task at a wrong time, so none is made
                throw;
            }
            return taskParams;
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" or "true" gives true, while null, empty or "yes"
        /// all give false.
        /// </summary>
        private bool isOobeSet(Trigger trigger)
        {
            if (bool.TryParse(trigger.TriggerParam.Oobeproximity, out bool result))
            {
                return result;
            }
            return false;
        }

        private TimeSpan Delay(Trigger trigger)
        {
            _pluginHost.LogMessage((uint)LogLevel.DEBUG, " delay in policy :" + trigger.TriggerParam.Delay);
            // Delay uses the XML duration format, e.g. "PT2H" gives 2 hours; an invalid value
            // throws and no task is made for the trigger.
            return XmlConvert.ToTimeSpan(trigger.TriggerParam.Delay);
        }

        /// <summary>
        /// Handles RegChangeEvent
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="taskGuid"></param>
        private void HandleRegChange(Trigger trigger, string taskGuid)
        {
            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "invoking command " + trigger.TriggerAction.CmdParam.Command);

            // Holds the last reply for the final log line; it stays empty if nothing was sent.
            string response = "";
            // At most three sends: after each failure retry goes up, and the loop ends once retry
            // reaches 3, so failures at retry 0, 1 and 2 mean three attempts with a 30-second wait
            // after each.
            int retryCount = 3;
            int retry = 0;
            string keyPath = RegistryPath + "\\" + taskGuid;

            try
            {
                // One send at a time across all tasks: every HandleRegChange call blocks here
                // until the previous one releases the mutex in the finally block.
                _sendToTarget.WaitOne();
                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "aquired lock: " + taskGuid);

                // The run-state check sits inside the mutex, so two calls for the same task can't
                // both send. The early return still passes through finally, which releases the
                // mutex, but it skips the response log at the end.
                if (this._sysTaskScheduler.HasTaskAlreadyRun(keyPath, Elevation))
                {
                    _pluginHost.LogMessage((uint)LogLevel.DEBUG, "command already sent to " + taskGuid);
                    return;
                }

                do
                {
                    response = this._pluginHost.SendToTarget(trigger.TriggerAction.CmdParam.Command, _configPolicy.SerializeData(trigger.TriggerAction.CmdParam.Data), trigger.TriggerAction.CmdParam.TargetId, trigger.TriggerAction.CmdParam.TargetName);

                    if (!JsonConvert.DeserializeObject<Result>(response).isSuccess)
                    {
                        this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "failed to send to target");
                        // A failure is retried only while a user is logged in; otherwise the loop
                        // stops without recording a run.
                        if (IsUserLoggedIn())
                        {
                            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "user is logged in");
                        }
                        else
                        {
                            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "user is not logged in");
                            break;
                        }
                        retry++;
                        try
                        {
                            // The 30-second wait is cancelled by Stop; Wait then throws and the
                            // loop ends instead of retrying.
                            Task.Delay(TimeSpan.FromSeconds(30), cts.Token).Wait();
                            // continue in a do-while jumps to the retry < retryCount check, so
                            // after the third failure the loop exits.
                            continue;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    // Reached only after a successful send; this records the run for the task's
                    // registry key.
                    this._sysTaskScheduler.RecordTaskNextRunTime(keyPath, Elevation, taskGuid, "");

                    lock (lockObj)
                    {
                        // A task sent successfully is taken off the missed list so the next logon
                        // doesn't replay it.
                        if (this._missedTasks.Contains(taskGuid))
                        {
                            this._missedTasks.Remove(taskGuid);
                        }
                    }

                    break;

                } while (retry < retryCount);

            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage((uint)LogLevel.ERROR, "Error while sending command to host : " + ex.Message);
            }
            finally
            {
                // Releases on the thread that called WaitOne, in every case: normal exit, early
                // return or exception.
                _sendToTarget.ReleaseMutex();
                _pluginHost.LogMessage((uint)LogLevel.DEBUG, "lock released: " + taskGuid);
            }

            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "Response from TargetId: " + trigger.TriggerAction.CmdParam.TargetId + " response: " + response);
        }

        /// <summary>
        /// Sets the first run time with oobe set to false
        /// </summary>
        private void SetFirstRunTime()
        {
            // RegistryPath is split into levels, for example "SOFTWARE", then the next component,
            // and so on. Each level below the first is opened or created in turn under HKLM.
            var folders = RegistryPath.Split(new char[] { '\\' });

            RegistryKey regKey = null;

            var parent = folders[0];

            // The loop starts at 1 because the first level is only opened as the parent and is
            // never created.
            for (int i = 1; i < folders.Length; i++)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(parent, true);
                    if (regKey != null)
                    {
                        RegistryKey subKey = regKey.OpenSubKey(folders[i], true);
                        if (subKey == null)
                        {
                            _pluginHost.LogMessage((uint)LogLevel.DEBUG, "creating folder:" + folders[i]);
                            subKey = regKey.CreateSubKey(folders[i]);
                        }
                        subKey.Close();
                        regKey.Close();
                        parent = parent + "\\" + folders[i];
                    }
                }
                catch
                {
                    // A registry error while building the path ends the method without writing
                    // FirstRunDate.
                    return;
                }
            }

            regKey = Registry.LocalMachine.OpenSubKey(parent, true);
            // FirstRunDate is written only when absent, so it keeps the date of the first start
            // across restarts; it is stored as a current-culture string that PluginInstalledDate
            // parses back with DateTime.TryParse.
            if (regKey != null && regKey.GetValue("FirstRunDate") == null)
            {
                DateTime dateTime = DateTime.Now;
                regKey.SetValue("FirstRunDate", dateTime.ToString(), RegistryValueKind.String);
                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "Added first run date time for the plugin");
            }
            regKey?.Close();

        }

        /// <summary>
        /// Get plugin installed date
        /// </summary>
        /// <returns> Plugin installed date</returns>
        private DateTime PluginInstalledDate()
        {
            RegistryKey registryKey = null;
            string regValue = null;
            // When the key is missing or reading it throws, result stays at the time of the call,
            // and the fallback is logged as an error.
            DateTime result = DateTime.Now;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(RegistryPath, true);
                if (registryKey != null)
                {
                    regValue = (string)registryKey.GetValue("FirstRunDate", true);
                    if (regValue != null)
                    {
                        if (DateTime.TryParse(regValue, out result))
                        {
                            this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "Plugin installed date : " + result.ToString());
                            return result;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                this._pluginHost.LogMessage((uint)LogLevel.DEBUG, "Exception occurred: " + ex.Message);
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            this._pluginHost.LogMessage((uint)LogLevel.ERROR, "Could not fetch first run time of plugin: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Oobe - When windows is in audit mode -
        /// Start plugin time as current time
        /// When windows is not in audit mode -
        /// start plugin time as documents creation date
        /// </summary>
        /// <returns>first runtime of the plugin -
        /// oobe date if windows is in audit mode
        /// Else the documents creation date</returns>
        private DateTime GetFirstRunDate()
        {
            DateTime creationTime = new DateTime();
            try
            {
                // Audit mode takes the time of the call. Otherwise the creation time of the
                // default profile's Documents folder stands in for the OOBE date.
                if (IsWindowsInAuditBoot())
                {
                    creationTime = DateTime.Now;
                }
                else
                {
                    creationTime = System.IO.Directory.GetCreationTime(GetDefaultUserDocumentsPath());
                }
            }
            catch (Exception ex)
            {
                // On an exception creationTime stays at default(DateTime), 1 January of year 1,
                // and that value is returned.
                this._pluginHost.LogMessage((uint)LogLevel.ERROR, "Exception thrown getting the first run date: " + ex.Message);
            }
            this._pluginHost.LogMessage((uint)LogLevel.ERROR, "oobe date : " + creationTime.ToString());

            return creationTime;
        }

        /// <summary>
        /// Check is windows is in audit boot
        /// </summary>
        /// <returns></returns>
        private static bool IsWindowsInAuditBoot()
        {
            int auditBootValue = 0;
            RegistryKey localKey = null;
            RegistryKey statusKey = null;
            try
            {
                // The 64-bit view is used so a 32-bit process reads the same SYSTEM\Setup\Status
                // key as a 64-bit one.
                localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                statusKey = localKey.OpenSubKey(@"SYSTEM\Setup\Status");
                if (statusKey != null)
                {
                    // A missing AuditBoot value reads as 0; any non-zero value means audit mode.
                    auditBootValue = (int)statusKey.GetValue("AuditBoot", 0);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (statusKey != null)
                {
                    statusKey.Close();
                }
                if (localKey != null)
                {
                    localKey.Close();
                }
            }
            // A missing key or any exception leaves auditBootValue at 0, so the answer is false.
            return auditBootValue != 0;
        }

        /// <summary>
        /// Gets Documents path of the user
        /// </summary>
        /// <returns></returns>
        private static string GetDefaultUserDocumentsPath()
        {
            string documentsPath = string.Empty;
            RegistryKey localKey = null;
            RegistryKey profilesKey = null;
            try
            {
                localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                profilesKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                string tmpDocumentsPath = string.Empty;
                if (profilesKey != null)
                {
                    // The ProfileList "Default" value is the default user profile folder.
                    tmpDocumentsPath = profilesKey.GetValue("Default").ToString();
                }
                // Documents is appended only on a 64-bit OS. For example, C:\Users\Default becomes
                // C:\Users\Default\Documents, while a 32-bit OS uses the profile folder itself.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    documentsPath = System.IO.Path.Combine(tmpDocumentsPath, "Documents");
                }
                else
                {
                    documentsPath = tmpDocumentsPath;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (profilesKey != null)
                {
                    profilesKey.Close();
                }
                if (localKey != null)
                {
                    localKey.Close();
                }
            }
            // Any error yields an empty string, and GetFirstRunDate then reads the creation time
            // of that path.
            return documentsPath;
        }

        /// <summary>
        /// is user logged in
        /// </summary>
        /// <returns></returns>
        private bool IsUserLoggedIn()
        {
            // WMI's Win32_ComputerSystem.UserName is checked; any instance with a non-empty name
            // counts as a logged-in user, and an empty result set gives false.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (!string.IsNullOrEmpty(obj["UserName"]?.ToString()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
