// Stand-in for the Windows Task Scheduler (the Microsoft.Win32.TaskScheduler API, which needs
// Windows): only the members that the plug-in calls. Tasks are kept as JSON files under the folder
// that TASKSCHEDULER_STORE names (default ~/.local/share/TaskScheduler), one file a task, in the
// task's folder path. While a process that uses it runs, an enabled task fires at its time plus its
// random delay; a task whose time passed while nothing ran is not fired late.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        ServiceAccount = 5
    }

    public class TaskService : IDisposable
    {
        private static readonly DateTime ProcessStart = DateTime.Now;

        private static readonly object FireLock = new object();

        private static readonly Timer FireTimer;

        /// <summary>
        /// The first TaskService of a process starts firing the due tasks
        /// </summary>
        static TaskService()
        {
            FireTimer = new Timer(FireDueTasks, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        internal static string Store => Environment.GetEnvironmentVariable("TASKSCHEDULER_STORE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");

        public TaskFolder RootFolder => new TaskFolder("");

        public TaskFolder GetFolder(string folderName)
        {
            return Directory.Exists(TaskFolder.DirectoryOf(folderName)) ? new TaskFolder(folderName) : null;
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task GetTask(string taskPath)
        {
            string file = TaskFolder.DirectoryOf(taskPath) + ".json";
            return File.Exists(file) ? Task.Load(file) : null;
        }

        public void Dispose()
        {
        }

        private static void FireDueTasks(object state)
        {
            if (!Directory.Exists(Store) || !Monitor.TryEnter(FireLock))
            {
                return;
            }
            try
            {
                foreach (string file in Directory.GetFiles(Store, "*.json", SearchOption.AllDirectories))
                {
                    Task task = Task.Load(file);
                    if (task.Enabled && task.LastRunTime == default(DateTime) && task.FireTime <= DateTime.Now
                        && task.FireTime > ProcessStart && task.FireTime > task.Registered)
                    {
                        task.Run();
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("task scheduler stand-in: " + e.Message);
            }
            finally
            {
                Monitor.Exit(FireLock);
            }
        }
    }

    public class TaskFolder
    {
        private readonly string _path;

        internal TaskFolder(string path)
        {
            _path = path;
        }

        internal static string DirectoryOf(string path)
        {
            return Path.Combine(TaskService.Store, path.Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar));
        }

        public IEnumerable<Task> Tasks => Directory.GetFiles(DirectoryOf(_path), "*.json").Select(Task.Load).ToList();

        public TaskFolder CreateFolder(string subFolderName, string sddlForm = null, bool exceptionOnExists = true)
        {
            string path = _path + "\\" + subFolderName;
            if (Directory.Exists(DirectoryOf(path)) && exceptionOnExists)
            {
                throw new IOException("The folder exists: " + path);
            }
            Directory.CreateDirectory(DirectoryOf(path));
            return new TaskFolder(path);
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            TimeTrigger trigger = definition.Triggers.Single();
            Task task = new Task
            {
                File = DirectoryOf(_path + "\\" + path) + ".json",
                Definition = definition,
                Registered = DateTime.Now,
                FireTime = trigger.StartBoundary + TimeSpan.FromTicks((long)(trigger.RandomDelay.Ticks * new Random().NextDouble()))
            };
            task.Save();
            return task;
        }
    }

    public class TaskDefinition
    {
        public TaskRegistrationInfo RegistrationInfo { get; set; } = new TaskRegistrationInfo();

        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();

        public List<TimeTrigger> Triggers { get; set; } = new List<TimeTrigger>();

        public List<ExecAction> Actions { get; set; } = new List<ExecAction>();
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }

        public TaskLogonType LogonType { get; set; }
    }

    public class TimeTrigger
    {
        public DateTime StartBoundary { get; set; }

        public TimeSpan RandomDelay { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }
    }

    public class Task
    {
        [JsonIgnore]
        internal string File { get; set; }

        [JsonIgnore]
        public string Name => System.IO.Path.GetFileNameWithoutExtension(File);

        public bool Enabled { get; set; } = true;

        public TaskDefinition Definition { get; set; }

        [JsonProperty]
        internal DateTime Registered { get; set; }

        /// <summary>
        /// The trigger's time plus the random delay drawn when the task was registered
        /// </summary>
        [JsonProperty]
        internal DateTime FireTime { get; set; }

        [JsonProperty]
        internal DateTime LastRunTime { get; set; }

        /// <summary>
        /// The trigger's time while it lies ahead and the task has not run, else DateTime.MinValue
        /// </summary>
        [JsonIgnore]
        public DateTime NextRunTime
        {
            get
            {
                DateTime start = Definition.Triggers.Single().StartBoundary;
                return LastRunTime == default(DateTime) && start > DateTime.Now ? start : DateTime.MinValue;
            }
        }

        internal static Task Load(string file)
        {
            Task task = JsonConvert.DeserializeObject<Task>(System.IO.File.ReadAllText(file));
            task.File = file;
            return task;
        }

        internal void Save()
        {
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Starts the task's program now. A program that is not at its Windows path is looked
        /// for by its file name beside this stand-in.
        /// </summary>
        public void Run()
        {
            LastRunTime = DateTime.Now;
            Save();
            ExecAction action = Definition.Actions.Single();
            string program = System.IO.File.Exists(action.Path) ? action.Path
                : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, action.Path.Substring(action.Path.LastIndexOf('\\') + 1));
            // Mono splits Arguments as a Unix shell does, where a backslash escapes the next character
            Process.Start(new ProcessStartInfo(program, action.Arguments.Replace("\\", "\\\\")) { UseShellExecute = false }).Dispose();
        }
    }
}
