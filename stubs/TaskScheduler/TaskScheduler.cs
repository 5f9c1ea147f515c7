// Stand-in for the Windows task scheduler library, which this machine lacks: only the members that
// indexcollection.aspx calls. Each task is a small text file named after it in the Tasks folder of
// the user's application-data folder. Run starts the task's program at once; triggers are only
// recorded, not fired: nothing here runs a schedule.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }

    public abstract class Trigger
    {
    }

    public class RunOnceTrigger : Trigger
    {
        private readonly DateTime start;

        public RunOnceTrigger(DateTime start)
        {
            this.start = start;
        }

        public override string ToString()
        {
            return "Once at " + start.ToString("yyyy-MM-dd HH:mm");
        }
    }

    public abstract class StartableTrigger : Trigger
    {
        protected readonly short hour;
        protected readonly short minute;

        protected StartableTrigger(short hour, short minute)
        {
            this.hour = hour;
            this.minute = minute;
        }

        protected string At()
        {
            return string.Format("{0:00}:{1:00}", hour, minute);
        }
    }

    public class DailyTrigger : StartableTrigger
    {
        public int DurationMinutes;
        public int IntervalMinutes;

        public DailyTrigger(short hour, short minute)
            : base(hour, minute)
        {
        }

        public override string ToString()
        {
            string s = "Daily at " + At();
            if (IntervalMinutes > 0) s += ", every " + IntervalMinutes + " minutes for " + DurationMinutes + " minutes";
            return s;
        }
    }

    public class WeeklyTrigger : StartableTrigger
    {
        private readonly DaysOfTheWeek days;

        public WeeklyTrigger(short hour, short minute, DaysOfTheWeek days)
            : base(hour, minute)
        {
            this.days = days;
        }

        public override string ToString()
        {
            return "Weekly on " + days + " at " + At();
        }
    }

    public class MonthlyTrigger : StartableTrigger
    {
        private readonly int[] days;

        public MonthlyTrigger(short hour, short minute, int[] days)
            : base(hour, minute)
        {
            this.days = days;
        }

        public override string ToString()
        {
            return "Monthly on day " + string.Join(",", days) + " at " + At();
        }
    }

    public class TriggerList : List<Trigger>, IDisposable
    {
        public void Dispose()
        {
            Clear();
        }
    }

    public class Task
    {
        private readonly string file;
        private string accountName = "";

        public string ApplicationName = "";
        public string Parameters = "";
        public string Comment = "";
        public TriggerList Triggers = new TriggerList();

        internal Task(string file)
        {
            this.file = file;
        }

        internal static Task Read(string file)
        {
            Task task = new Task(file);
            // Read never matches the "Trigger:" lines that Save writes, so an opened task always
            // starts with an empty Triggers list. The real library loads a task's existing
            // triggers.
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(": ");
                string value = line.Substring(colon + 2);
                switch (line.Substring(0, colon))
                {
                    case "Application": task.ApplicationName = value; break;
                    case "Parameters": task.Parameters = value; break;
                    case "Comment": task.Comment = value; break;
                    case "Account": task.accountName = value; break;
                }
            }
            return task;
        }

        /// <summary>The account is recorded; the password is not kept.</summary>
        public void SetAccountInformation(string accountName, string password)
        {
            this.accountName = accountName;
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            lines.Add("Application: " + ApplicationName);
            lines.Add("Parameters: " + Parameters);
            lines.Add("Comment: " + Comment);
            lines.Add("Account: " + accountName);
            foreach (Trigger trigger in Triggers) lines.Add("Trigger: " + trigger);
            File.WriteAllLines(file, lines);
        }

        /// <summary>Starts the program at once, without waiting for it.</summary>
        public void Run()
        {
            // The recorded account is not used, so the program runs under the calling process's
            // own account. The Windows scheduler would run it as the task's set account.
            Process.Start(new ProcessStartInfo(ApplicationName, Parameters) { UseShellExecute = false });
        }

        public void Close()
        {
        }

        public override string ToString()
        {
            return Path.GetFileName(file) + ": " + ApplicationName + " " + Parameters;
        }
    }

    public class ScheduledTasks : IDisposable
    {
        private readonly string folder;

        public ScheduledTasks()
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tasks");
            Directory.CreateDirectory(folder);
        }

        private string FileOf(string name)
        {
            return Path.Combine(folder, name + ".job");
        }

        /// <summary>Throws ArgumentException when the name is taken.</summary>
        public Task CreateTask(string name)
        {
            if (File.Exists(FileOf(name))) throw new ArgumentException("A task named " + name + " already exists");
            return new Task(FileOf(name));
        }

        /// <summary>False when there is no such task.</summary>
        public bool DeleteTask(string name)
        {
            if (!File.Exists(FileOf(name))) return false;
            File.Delete(FileOf(name));
            return true;
        }

        public Task OpenTask(string name)
        {
            return File.Exists(FileOf(name)) ? Task.Read(FileOf(name)) : null;
        }

        public string[] GetTaskNames()
        {
            string[] files = Directory.GetFiles(folder, "*.job");
            for (int i = 0; i < files.Length; i++) files[i] = Path.GetFileNameWithoutExtension(files[i]);
            return files;
        }

        public void Dispose()
        {
        }
    }
}
