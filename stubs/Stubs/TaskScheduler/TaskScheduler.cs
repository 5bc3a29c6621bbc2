// Stand-in for the Windows Task Scheduler and its managed wrapper (the served TaskScheduler package
// ends the process under Mono): the tasks are kept in tasks.json in the current folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskActionType { Execute = 0, ComHandler = 5, SendEmail = 6, ShowMessage = 7 }

    public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }

    public enum TaskRunLevel { LUA, Highest }

    public enum TaskCompatibility { AT, V1, V2, V2_1, V2_2, V2_3 }

    public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Does nothing here, whereas the library's Dispose releases its connection to the Task
        /// Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        const string TasksPath = "tasks.json";

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented };

        public IEnumerable<Task> Tasks => Load();

        static List<Task> Load()
        {
            return File.Exists(TasksPath)
                ? JsonConvert.DeserializeObject<List<Task>>(File.ReadAllText(TasksPath), Settings)
                : new List<Task>();
        }

        static void Save(List<Task> tasks)
        {
            File.WriteAllText(TasksPath, JsonConvert.SerializeObject(tasks, Settings));
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var tasks = Load();
            if (tasks.RemoveAll(t => t.Name == name) == 0 && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No task named " + name);
            }
            Save(tasks);
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var tasks = Load();
            tasks.RemoveAll(t => t.Name == path);
            // Name holds the whole path as passed, folders included, and tasks of every folder
            // share one list, whereas in the library Task.Name is only the last part of the path.
            var task = new Task { Name = path, Definition = definition };
            tasks.Add(task);
            Save(tasks);
            return task;
        }

        /// <summary>
        /// createType and password are ignored and a task of the same name is always replaced,
        /// whereas the library fails with TaskCreation.Create when the task already exists.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.S4U)
        {
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
            return RegisterTaskDefinition(path, definition);
        }
    }

    public class Task
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public TaskDefinition Definition { get; set; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
        public TriggerCollection Triggers { get; set; } = new TriggerCollection();
        public ActionCollection Actions { get; set; } = new ActionCollection();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool RunOnlyIfIdle { get; set; }
        public bool WakeToRun { get; set; }
        public bool StartWhenAvailable { get; set; }
        public TaskCompatibility Compatibility { get; set; } = TaskCompatibility.V2;
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromHours(72);
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TriggerCollection : List<Trigger>
    {
    }

    public class ActionCollection : List<Action>
    {
    }

    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;
        public DateTime StartBoundary { get; set; }
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }
        public TimeSpan RandomDelay { get; set; }
        public RepetitionPattern Repetition { get; set; } = new RepetitionPattern(TimeSpan.Zero, TimeSpan.Zero);
    }

    public class RepetitionPattern
    {
        public RepetitionPattern(TimeSpan interval, TimeSpan duration)
        {
            Interval = interval;
            Duration = duration;
        }

        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public abstract class Action
    {
        public abstract TaskActionType ActionType { get; }
    }

    public class ExecAction : Action
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public override TaskActionType ActionType => TaskActionType.Execute;
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
