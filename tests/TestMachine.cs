/*
 * Test fixtures for the system notification plug-in. TestHost stands in for the broker: it records
 * log lines, requested commands and commands sent to targets, and answers Get-DeviceConfig with
 * its policy. TestMachine points the registry, task store and event log at folders under a
 * per-process temp root. Reset clears that state before each test, Start launches the plug-in and
 * waits for it to watch its task keys, and WaitFor polls any condition. Tests run one at a time
 * because they all share this machine state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.PluginUtilities;
using Evritra.SystemNotificationPlugin;
using Microsoft.Win32;
using Newtonsoft.Json;
using WindowsStandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemNotificationPlugin.Tests
{
    /// <summary>
    /// The host object that the broker hands to the plug-in, recording what the plug-in asks
    /// </summary>
    public class TestHost
    {
        /// <summary>
        /// Guards the three lists, since the plug-in may call in from other threads while a test
        /// reads the counts.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Returned as configPolicy on Get-DeviceConfig; a test can replace it before calling
        /// Start.
        /// </summary>
        public string Policy = TestMachine.Policy;

        /// <summary>
        /// Becomes isSuccess in every SendToTarget reply, so a test can simulate a failed delivery.
        /// </summary>
        public bool TargetSucceeds = true;

        public List<string> Logs = new List<string>();

        public List<string> Asked = new List<string>();

        public List<string[]> Sent = new List<string[]>();

        public void LogMessage(uint level, string message)
        {
            // The cast puts the level's name in front of each entry, which Start's "DEBUG watching
            // SOFTWARE" match relies on.
            lock (_lock) { Logs.Add((LogLevel)level + " " + message); }
        }

        public string Send(string command, string data)
        {
            lock (_lock) { Asked.Add(command); }
            // Only Get-DeviceConfig gets data; any other command gets an empty string but is still
            // reported as successful.
            string reply = command == "Get-DeviceConfig" ? JsonConvert.SerializeObject(new { configPolicy = Policy }) : "";
            // The reply is JSON nested inside JSON: data is itself a serialized string under
            // isSuccess and cppCliMessage.response.
            return JsonConvert.SerializeObject(new { isSuccess = true, cppCliMessage = new { response = new { data = reply } } });
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            // Each entry is stored as command, data, target id, target name, in that order;
            // SentCount matches on the first element.
            lock (_lock) { Sent.Add(new[] { command, data, targetId, targetName }); }
            return JsonConvert.SerializeObject(new { isSuccess = TargetSucceeds });
        }

        public int LogCount(string text)
        {
            // Substring match, so an entry counts for any text it contains.
            lock (_lock) { return Logs.Count(l => l.Contains(text)); }
        }

        public int SentCount(string command)
        {
            lock (_lock) { return Sent.Count(s => s[0] == command); }
        }
    }

    /// <summary>
    /// The registry, the task store and the event log of the test process, laid anew for each test
    /// </summary>
    public static class TestMachine
    {
        public const string RegistryPath = "SOFTWARE\\Evritra\\UDC\\Plugins\\SystemNotificationPlugin";

        public const string TasksFolder = "Evritra\\UDC\\SystemNotificationPlugin";

        /// <summary>
        /// Two timebased triggers (one without data), one of another type, and another application
        /// </summary>
        public const string Policy = @"{""udc_config"":{""config_policy"":{""app_settings"":[
{""application_id"":""7465B7C2-BECF-4079-B110-05862C08067B"",""settings"":{""general"":{""triggers"":[
 {""trigger_type"":""timebased"",""trigger_param"":{""delay"":""PT1H"",""oobeproximity"":false},
  ""trigger_action"":{""cmd_param"":{""command"":""Show-Notification"",""data"":{""title"":""Hi"",""n"":2},""target_id"":""T1"",""target_name"":""Agent1""}}},
 {""trigger_type"":""timebased"",""trigger_param"":{""delay"":""P1D"",""oobeproximity"":true},
  ""trigger_action"":{""cmd_param"":{""command"":""Run-Survey"",""target_id"":""T2"",""target_name"":""Agent2""}}},
 {""trigger_type"":""eventbased"",""trigger_param"":{""delay"":""PT1M"",""oobeproximity"":false},
  ""trigger_action"":{""cmd_param"":{""command"":""Collect-Logs"",""target_id"":""T3"",""target_name"":""Agent3""}}}]}}},
{""application_id"":""0F6E2A9D-3B4C-4D5E-9F1A-2B3C4D5E6F70"",""settings"":{""general"":{""triggers"":[
 {""trigger_type"":""timebased"",""trigger_param"":{""delay"":""PT1M"",""oobeproximity"":false},
  ""trigger_action"":{""cmd_param"":{""command"":""Other-App"",""target_id"":""T4"",""target_name"":""Agent4""}}}]}}}]}}}";

        /// <summary>
        /// Keyed by process id, so separate test processes get separate roots.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "snp-tests-" + Process.GetCurrentProcess().Id);

        static TestMachine()
        {
            // A static constructor runs before any static method here, so Reset, Scheduler and
            // Start see these paths. Reading only the constants does not trigger it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STORE", Path.Combine(Root, "tasks"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
        }

        public static void Reset()
        {
            if (WindowsSessions.ConsoleUser != null)
            {
                WindowsSessions.Logoff();
            }
            // With false, a missing key does not throw, so the first Reset also works.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Evritra", false);
            if (Directory.Exists(Path.Combine(Root, "tasks")))
            {
                Directory.Delete(Path.Combine(Root, "tasks"), true);
            }
        }

        internal static SysTaskScheduler Scheduler(TestHost host)
        {
            // Each call builds a new scheduler over the same tasks folder.
            return new SysTaskScheduler(new PluginHostInvokerV1(host), TasksFolder);
        }

        /// <summary>
        /// Starts the plug-in and waits until it watches the keys of its tasks
        /// </summary>
        public static Evritra.SystemNotificationPlugin.SystemNotificationPlugin Start(TestHost host, int tasks)
        {
            var plugin = new Evritra.SystemNotificationPlugin.SystemNotificationPlugin(host);
            plugin.Init();
            // The log count is cumulative for the host, so a fresh host is needed for the count to
            // equal tasks.
            WaitFor(() => host.LogCount("DEBUG watching SOFTWARE") == tasks, 30);
            return plugin;
        }

        /// <summary>
        /// The name of the task whose trigger sends this command
        /// </summary>
        public static string TaskFor(TestHost host, string command)
        {
            // Single throws unless exactly one enabled task holds the command. The surrounding
            // quotes keep one command name from matching inside another.
            return Scheduler(host).EnabledTasks().Single(t => t.Value.Contains("\"" + command + "\"")).Key;
        }

        public static void ChangeLastDate(string taskName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath + "\\" + taskName))
            {
                // Writes the current time in round-trip ("o") format.
                key.SetValue("LastDate", DateTime.Now.ToString("o"));
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once. With 30 seconds, it is retried about every 200 ms until it holds or
            // the assertion fails.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
