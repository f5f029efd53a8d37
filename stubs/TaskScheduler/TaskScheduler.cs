// Stand-in for the Windows Task Scheduler 2.0 object model (COM "Schedule.Service"), which these
// machines lack: only the members the app invokes. Registered tasks are kept in a JSON file (path in
// TASKSCHEDULER_STANDIN_FILE, by default <local app data>/TaskSchedulerStandIn/tasks.json), so a
// later process sees them. Nothing is ever run. Like the scheduler, GetTask of a missing task fails.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TaskSchedulerStandIn
{
    [ComVisible(true)]
    [ProgId("Schedule.Service")]
    public class TaskService
    {
        public bool Connected { get; private set; }

        /// <summary>
        /// All four arguments are ignored and the call always succeeds; the real Connect uses the
        /// given credentials and can target a remote computer.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password) => Connected = true;

        /// <summary>
        /// The path is only stored, so every folder sees the same tasks by name; the real service
        /// fails for a folder that does not exist and keeps tasks per folder.
        /// </summary>
        public TaskFolder GetFolder(string path) =>
            Connected ? new TaskFolder(path) : throw new COMException("The Task Scheduler service is not connected.");

        public TaskDefinition NewTask(int flags) => new();
    }

    public class TaskFolder
    {
        internal TaskFolder(string path) => Path = path;

        public string Path { get; }

        public RegisteredTask GetTask(string name) =>
            TaskStore.Load().TryGetValue(name, out var task) ? new RegisteredTask(name, task) : throw new FileNotFoundException("The system cannot find the file specified.", name);

        /// <summary>Creates or updates the task (flags 6 = TASK_CREATE_OR_UPDATE).</summary>
        public RegisteredTask RegisterTaskDefinition(string name, TaskDefinition definition, int flags, object userId, object password, int logonType, object sddl)
        {
            var tasks = TaskStore.Load();
            if (tasks.ContainsKey(name) && (flags & 4) == 0)
                throw new COMException($"The task {name} already exists.");
            if (!tasks.ContainsKey(name) && (flags & 2) == 0)
                throw new FileNotFoundException("The system cannot find the file specified.", name);
            // Only the user id is kept; password, logonType and sddl are ignored, while the real
            // service checks the credentials for the logon type.
            definition.UserId = userId as string;
            tasks[name] = definition;
            TaskStore.Save(tasks);
            return new RegisteredTask(name, definition);
        }

        public void DeleteTask(string name, int flags)
        {
            var tasks = TaskStore.Load();
            if (!tasks.Remove(name))
                throw new FileNotFoundException("The system cannot find the file specified.", name);
            TaskStore.Save(tasks);
        }
    }

    public class RegisteredTask
    {
        private readonly string _name;

        internal RegisteredTask(string name, TaskDefinition definition)
        {
            _name = name;
            Definition = definition;
        }

        public TaskDefinition Definition { get; }

        public bool Enabled
        {
            get => Definition.Settings.Enabled;
            set
            {
                var tasks = TaskStore.Load();
                Definition.Settings.Enabled = value;
                tasks[_name] = Definition;
                TaskStore.Save(tasks);
            }
        }

        /// <summary>Nothing runs here, so there is nothing to stop.</summary>
        public void Stop(int flags)
        {
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new();
        public ActionCollection Actions { get; set; } = new();
        public TriggerCollection Triggers { get; set; } = new();
        public TaskSettings Settings { get; set; } = new();
        public string UserId { get; set; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class ActionCollection
    {
        public List<ExecAction> Items { get; set; } = new();

        /// <summary>Type 0 is TASK_ACTION_EXEC, the only one the stand-in keeps.</summary>
        public ExecAction Create(int type)
        {
            var action = type == 0 ? new ExecAction() : throw new COMException($"The stand-in has no action type {type}.");
            Items.Add(action);
            return action;
        }

        public void Clear() => Items.Clear();
    }

    public class ExecAction
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class TriggerCollection
    {
        public List<Trigger> Items { get; set; } = new();

        public Trigger Create(int type)
        {
            var trigger = new Trigger { Type = type };
            Items.Add(trigger);
            return trigger;
        }

        public void Clear() => Items.Clear();
    }

    public class Trigger
    {
        /// <summary>TASK_TRIGGER_TYPE2, e.g. 2 = daily.</summary>
        public int Type { get; set; }
        public string StartBoundary { get; set; }
        public bool Enabled { get; set; }
        public RepetitionPattern Repetition { get; set; } = new();
    }

    public class RepetitionPattern
    {
        public string Interval { get; set; }
        public string Duration { get; set; }
        public bool StopAtDurationEnd { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
        public bool AllowDemandStart { get; set; }
        public int MultipleInstances { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public string RestartInterval { get; set; }
        public int RestartCount { get; set; }
        public bool Hidden { get; set; }
        public string ExecutionTimeLimit { get; set; } = "PT72H";
    }

    internal static class TaskStore
    {
        private static string FilePath =>
            Environment.GetEnvironmentVariable("TASKSCHEDULER_STANDIN_FILE") is { Length: > 0 } path
                ? path
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskSchedulerStandIn", "tasks.json");

        internal static Dictionary<string, TaskDefinition> Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, TaskDefinition>>(File.ReadAllText(FilePath)) : new();

        internal static void Save(Dictionary<string, TaskDefinition> tasks)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(tasks, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
