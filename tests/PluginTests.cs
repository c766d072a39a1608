/*
 * xUnit tests that drive SystemNotificationPlugin through a TestHost, WindowsSessions, the
 * TaskScheduler classes and the registry. They check which commands reach the host, what it logs,
 * and what is recorded in tasks and keys. xUnit builds a new instance for each test, so the
 * constructor's Reset runs before every test. Most tests stop the plugin in a finally block, so
 * its watchers never outlive a failed assertion. WaitFor polls with a limit, and a fixed Sleep
 * after it checks that nothing further happens.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using WindowsStandIns;
using Xunit;
using static SystemNotificationPlugin.Tests.TestMachine;

namespace SystemNotificationPlugin.Tests
{
    public class PluginTests
    {
        public PluginTests()
        {
            Reset();
        }

        [Fact]
        public void InitAsksTheHostWritesFirstRunDateAndLogsAMalformedPolicy()
        {
            // A policy that is not JSON makes parsing the device config fail, so Init should log
            // the parse error and schedule nothing.
            var host = new TestHost { Policy = "not json" };
            var plugin = new Evritra.SystemNotificationPlugin.SystemNotificationPlugin(host);
            plugin.Init();
            // Either log line shows that Init has got past the policy; the test does not depend on
            // which one appears.
            WaitFor(() => host.LogCount("no of timebased triggers") + host.LogCount("Exception occured while initiating") > 0, 30);
            // The host's own window, on a thread of its own, outlives the plug-in's stop
            Form hostWindow = new Form();
            // A background thread cannot keep the test process alive if Close below is never
            // reached.
            var hostUi = new Thread(() => Application.Run(hostWindow)) { IsBackground = true };
            hostUi.Start();
            // The window needs a handle before Stop, so the checks below test a live window.
            WaitFor(() => hostWindow.IsHandleCreated, 10);
            plugin.Stop();
            // The pause lets whatever Stop started finish before the window is checked.
            Thread.Sleep(1000);
            Assert.True(hostUi.IsAlive);
            Assert.False(hostWindow.IsDisposed);
            // Close goes through Invoke because the form belongs to the hostUi thread.
            hostWindow.Invoke(new MethodInvoker(hostWindow.Close));

            // Assert.Equal on arrays checks both order and count: the status is asked first, then
            // the config, each exactly once.
            Assert.Equal(new[] { "Get-UdcStatus", "Get-DeviceConfig" }, host.Asked);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                Assert.True(DateTime.TryParse((string)key.GetValue("FirstRunDate"), out _));
            }
            // Exactly one line: the malformed policy is reported once.
            Assert.Equal(1, host.LogCount("ERROR ConfigParseToJson::exception thrown while parsing"));
            Assert.Empty(Scheduler(host).EnabledTasks());
        }

        [Fact]
        public void InitSchedulesEachTimebasedTriggerOnce()
        {
            var host = new TestHost();
            // Stopping at once shows that the tasks stay registered after the plugin stops.
            Start(host, 2).Stop();
            var tasks = Scheduler(host).EnabledTasks();
            Assert.Equal(2, tasks.Count);

            using (var taskService = new TaskService())
            {
                Task notification = taskService.GetTask(TasksFolder + "\\" + TaskFor(host, "Show-Notification"));
                DateTime firstRun;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                {
                    firstRun = DateTime.Parse((string)key.GetValue("FirstRunDate"));
                }
                // The policy's delay is PT1H, so the trigger is FirstRunDate plus one hour; a
                // first run at 10:00 gives 11:00. That time still lies ahead, so NextRunTime
                // equals it.
                Assert.Equal(firstRun.AddHours(1), notification.Definition.Triggers.Single().StartBoundary);
                Assert.Equal(firstRun.AddHours(1), notification.NextRunTime);
                Assert.Equal("SYSTEM", notification.Definition.Principal.UserId);
                // CreateTask reads this string. After the first space comes
                // HKEY_LOCAL_MACHINE\RegistryPath\name, and after that part's first backslash
                // comes RegistryPath\name, the subkey it creates under HKLM.
                Assert.Equal("-onscheduledtask HKEY_LOCAL_MACHINE\\" + RegistryPath + "\\" + notification.Name, notification.Definition.Actions.Single().Arguments);
                Assert.EndsWith("\\UdcInfInstaller.exe", notification.Definition.Actions.Single().Path);
                // The description holds the trigger serialized as JSON, which TaskAlreadyExists
                // compares on a later start.
                var trigger = JObject.Parse(notification.Definition.RegistrationInfo.Description);
                Assert.Equal("PT1H", (string)trigger["trigger_param"]["delay"]);
                Assert.Equal("Hi", (string)trigger["trigger_action"]["cmd_param"]["data"]["title"]);
                // The oobe trigger counts from the device's set-up, which lies long before now
                Task survey = taskService.GetTask(TasksFolder + "\\" + TaskFor(host, "Run-Survey"));
                Assert.True(survey.Definition.Triggers.Single().StartBoundary < firstRun);
                // The start already lies in the past, so no run is ahead.
                Assert.Equal(DateTime.MinValue, survey.NextRunTime);
            }
            foreach (string name in tasks.Keys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath + "\\" + name))
                {
                    // Every task's key gets NextRunTime at creation; IsActionMissed and
                    // HasTaskAlreadyRun read it.
                    Assert.NotNull(key.GetValue("NextRunTime"));
                }
            }

            var again = new TestHost();
            Start(again, 2).Stop();
            // A second start with the same policy must recognize the tasks by description and
            // register none. Assert.Equal compares the name-to-description maps.
            Assert.Equal(tasks, Scheduler(again).EnabledTasks());
        }

        [Fact]
        public void MissedAndAlreadyRunRules()
        {
            var host = new TestHost();
            var scheduler = Scheduler(host);
            string key = RegistryPath + "\\rules";
            Action<DateTime> seed = next =>
            {
                // ToString uses the current culture, and ReadNextRunTime's DateTime.TryParse reads
                // it back in that same culture.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) { k.SetValue("NextRunTime", next.ToString()); }
            };

            // An hour ahead: neither due nor run.
            seed(DateTime.Now.AddHours(1));
            Assert.False(scheduler.IsActionMissed(key, "SYSTEM"));
            Assert.False(scheduler.HasTaskAlreadyRun(key, "SYSTEM"));

            // Five minutes past with no send recorded: missed, but not run.
            seed(DateTime.Now.AddMinutes(-5));
            Assert.True(scheduler.IsActionMissed(key, "SYSTEM"));
            Assert.False(scheduler.HasTaskAlreadyRun(key, "SYSTEM"));

            // An empty string fails TryParse, and with no later run found for a task named rules,
            // DateTime.MaxValue is stored. HasTaskAlreadyRun reads that as done, and
            // IsActionMissed excludes it.
            scheduler.RecordTaskNextRunTime(key, "SYSTEM", "rules", "");
            Assert.False(scheduler.IsActionMissed(key, "SYSTEM"));
            Assert.True(scheduler.HasTaskAlreadyRun(key, "SYSTEM"));
        }

        [Fact]
        public void ALastDateChangeSendsTheTriggersCommandOnce()
        {
            var host = new TestHost();
            var plugin = Start(host, 2);
            try
            {
                // A console user must be logged on for the command to be sent; a later test covers
                // the case of nobody logged on.
                WindowsSessions.Logon("alice");
                string task = TaskFor(host, "Show-Notification");
                ChangeLastDate(task);
                WaitFor(() => host.Sent.Count == 1, 10);
                // SendToTarget gets the command, the data with its fields in policy order, and the
                // target id and name.
                Assert.Equal(new[] { "Show-Notification", "{\"title\":\"Hi\",\"n\":2}", "T1", "Agent1" }, host.Sent[0]);

                // Waiting until MaxValue is recorded makes the second change meet the already-run
                // check instead of racing the first send.
                WaitFor(() => Scheduler(host).HasTaskAlreadyRun(RegistryPath + "\\" + task, "SYSTEM"), 10);
                ChangeLastDate(task);
                WaitFor(() => host.LogCount("command already sent to " + task) == 1, 10);

                // A trigger without data sends an empty payload and logs the error
                ChangeLastDate(TaskFor(host, "Run-Survey"));
                WaitFor(() => host.SentCount("Run-Survey") == 1, 10);
                // Sent[1] is the survey's send, because the repeated Show-Notification change sent
                // nothing; index 1 holds its data.
                Assert.Equal("", host.Sent[1][1]);
                Assert.Equal(1, host.LogCount("ERROR SerializeData:: unable to serialize data"));
                Assert.Equal(2, host.Sent.Count);
            }
            finally
            {
                plugin.Stop();
            }
        }

        [Fact]
        public void AFailingTargetGetsThreeTriesAndNothingIsRecorded()
        {
            // Every SendToTarget reports failure.
            var host = new TestHost { TargetSucceeds = false };
            var plugin = Start(host, 2);
            try
            {
                WindowsSessions.Logon("alice");
                string task = TaskFor(host, "Show-Notification");
                ChangeLastDate(task);
                // Three sends are the three tries; the long limit allows for the waits between
                // them.
                WaitFor(() => host.Sent.Count == 3, 75);
                // Quiet after the third try shows that no fourth one follows.
                Thread.Sleep(TimeSpan.FromSeconds(32));
                Assert.Equal(3, host.Sent.Count);
                // Without a success, MaxValue is never written, so the run does not count as done.
                Assert.False(Scheduler(host).HasTaskAlreadyRun(RegistryPath + "\\" + task, "SYSTEM"));
            }
            finally
            {
                plugin.Stop();
            }
        }

        [Fact]
        public void WithNobodyLoggedOnTheCommandWaitsForTheNextLogon()
        {
            var host = new TestHost();
            var plugin = Start(host, 2);
            try
            {
                string task = TaskFor(host, "Show-Notification");
                ChangeLastDate(task);
                // With nobody logged on, the command is held, not sent.
                WaitFor(() => host.LogCount("user is not logged in hence add " + task + " to missed tasks") == 1, 10);
                Assert.Empty(host.Sent);

                WindowsSessions.Logon("alice");
                // The logon sends the held command.
                WaitFor(() => host.Sent.Count == 1, 10);
                WindowsSessions.Logoff();
                WindowsSessions.Logon("alice");
                // WTS_SESSION_LOGON is 5 in WindowsSessions, so a second wp=5 line shows that the
                // plugin saw the second logon, which must not send again.
                WaitFor(() => host.LogCount("session changed. wp=5") == 2, 10);
                // The pause gives any wrong extra send time to arrive before Single requires
                // exactly one.
                Thread.Sleep(2000);
                Assert.Equal("Show-Notification", host.Sent.Single()[0]);
            }
            finally
            {
                plugin.Stop();
            }
        }

        [Fact]
        public void ARunMissedWhileStoppedIsCaughtUpAfterTheNextStart()
        {
            // This start creates the tasks. The TaskScheduler classes used here never fire a task
            // whose time passed before it was registered or before the process started, so the
            // survey's past time is left unrun.
            Start(new TestHost(), 2).Stop();
            WindowsSessions.Logon("alice");

            // The oobe trigger's time passed before its task was made
            var host = new TestHost();
            var plugin = Start(host, 2);
            try
            {
                // The long limit leaves room for the two-minute wait named in the log line below.
                WaitFor(() => host.Sent.Count == 1, 180);
                Assert.Equal("Run-Survey", host.Sent[0][0]);
                Assert.Equal(1, host.LogCount("Action missed. Task will run after 2 mins"));
            }
            finally
            {
                plugin.Stop();
            }

            var later = new TestHost();
            Start(later, 2).Stop();
            Thread.Sleep(2000);
            // The survey's send was recorded, so a third start finds nothing missed.
            Assert.Equal(0, later.LogCount("Action missed"));
        }

        [Fact]
        public void AResumeEntryInTheSystemLogStartsTheMissedCheck()
        {
            var host = new TestHost();
            var plugin = Start(host, 2);
            try
            {
                // One check has already run by the time Start returns, so the resume entry must
                // bring the count to two.
                Assert.Equal(1, host.LogCount("ProcessMissedTriggers called"));
                foreach (string source in new[] { "Microsoft-Windows-Power-Troubleshooter", "Service Control Manager" })
                {
                    if (!EventLog.SourceExists(source))
                    {
                        // WriteEntry needs each source registered in the System log.
                        EventLog.CreateEventSource(source, "System");
                    }
                }
                // Only the third entry matches both PowerSource and ResumeEventId; the first two
                // show that the source and the id are each required.
                EventLog.WriteEntry("Service Control Manager", "other source", EventLogEntryType.Information, 1);
                EventLog.WriteEntry("Microsoft-Windows-Power-Troubleshooter", "other id", EventLogEntryType.Information, 2);
                EventLog.WriteEntry("Microsoft-Windows-Power-Troubleshooter", "The system has resumed from sleep.", EventLogEntryType.Information, 1);
                WaitFor(() => host.LogCount("ProcessMissedTriggers called") == 2, 20);
                // The pause confirms that the two non-matching entries add no late check.
                Thread.Sleep(2000);
                Assert.Equal(2, host.LogCount("ProcessMissedTriggers called"));
            }
            finally
            {
                plugin.Stop();
            }
        }
    }
}
