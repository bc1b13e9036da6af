// Stand-in for SharePoint's timer job definitions and schedules: Update registers the job in FarmData under its
// parent, where the host's timer finds and runs it. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None,
        ContentDatabase,
        Job
    }

    public class SPJobDefinition
    {
        public SPJobDefinition()
        {
        }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = service;
            LockType = lockType;
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = webApplication;
            LockType = lockType;
        }

        /// <summary>The web application of a job registered under one; else null.</summary>
        public SPWebApplication WebApplication
        {
            get { return Parent as SPWebApplication; }
        }

        /// <summary>When the timer last ran the job.</summary>
        public DateTime LastRunTime { get; private set; }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public bool CanSelectForRestore { get; set; }

        /// <summary>The SPService or SPWebApplication the job is registered under.</summary>
        public object Parent { get; private set; }

        public SPJobLockType LockType { get; private set; }

        public SPSchedule Schedule { get; set; }

        public virtual string DisplayName
        {
            get { return Name; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        /// <summary>The job's own settings; Update saves them.</summary>
        public System.Collections.Hashtable Properties { get; private set; } = new System.Collections.Hashtable();

        /// <summary>A disabled job does not run on its schedule; Update saves it.</summary>
        public bool IsDisabled { get; set; }

        /// <summary>Saves the job and has the timer run it at its next pass, whatever its schedule.</summary>
        public void RunNow()
        {
            Update();
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data != null)
                {
                    data.RunNow = true;
                }
            }
        }

        /// <summary>Records how far the running job is (percent).</summary>
        public void UpdateProgress(int percentage)
        {
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data != null)
                {
                    data.Progress = percentage;
                }
            }
        }

        public string TypeName
        {
            get { return GetType().FullName; }
        }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        /// <summary>Registers the job under its parent; a new job may not take the name of another there.</summary>
        public virtual void Update()
        {
            Guid parentId = Parent is SPService ? ((SPService)Parent).Id : ((SPWebApplication)Parent).Id;
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data == null)
                {
                    if (FarmData.Current.Jobs.Any(j => j.ParentId == parentId && j.Name == Name))
                    {
                        throw new SPException(string.Format("An object of the type {0} named \"{1}\" already exists under the parent {2}. Rename your object or delete the existing object.", GetType().FullName, Name, Parent.GetType().FullName));
                    }

                    data = new JobData { Type = GetType().AssemblyQualifiedName, ParentId = parentId };
                    FarmData.Current.Jobs.Add(data);
                    Id = data.Id;
                }

                data.Name = Name;
                data.LockType = LockType;
                data.Schedule = Schedule;
                data.Properties = new System.Collections.Hashtable(Properties);
                data.IsDisabled = IsDisabled;
            }
        }

        public virtual void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                FarmData.Current.Jobs.RemoveAll(j => j.Id == Id);
            }
        }

        /// <summary>The registered job as its own class, created as SharePoint's timer does.</summary>
        internal static SPJobDefinition Load(JobData data)
        {
            SPJobDefinition job = (SPJobDefinition)Activator.CreateInstance(Type.GetType(data.Type, true), true);
            job.Id = data.Id;
            job.Name = data.Name;
            job.Parent = data.ParentId == FarmData.Current.WebApplication.Id ? new SPWebApplication(FarmData.Current.WebApplication) : data.ParentId == FarmData.Current.AdminWebApplication.Id ? SPAdministrationWebApplication.Local : (object)SPWebService.ContentService;
            job.LockType = data.LockType;
            job.Schedule = data.Schedule;
            job.LastRunTime = data.LastRun;
            job.Properties = new System.Collections.Hashtable(data.Properties);
            job.IsDisabled = data.IsDisabled;
            return job;
        }

        /// <summary>Whether the job is due now: asked to run now, or enabled and due by its schedule.</summary>
        internal bool IsDue(DateTime now)
        {
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                return (data != null && data.RunNow) || (!IsDisabled && Schedule != null && Schedule.IsDue(now, LastRunTime));
            }
        }

        /// <summary>Records that the timer runs the job (it is running until Finished).</summary>
        internal void Ran(DateTime time)
        {
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data != null)
                {
                    data.LastRun = time;
                    data.RunNow = false;
                    data.Running = time;
                }
            }
        }

        /// <summary>Records that the job's run ended.</summary>
        internal void Finished()
        {
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data != null)
                {
                    data.Running = DateTime.MinValue;
                }
            }
        }
    }

    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly Guid parentId;

        internal SPJobDefinitionCollection(Guid parentId)
        {
            this.parentId = parentId;
        }

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.Jobs.Where(j => j.ParentId == parentId).ToList().Select(SPJobDefinition.Load).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPRunningJob
    {
        internal SPRunningJob(JobData data)
        {
            JobDefinitionId = data.Id;
            JobDefinition = SPJobDefinition.Load(data);
            StartTime = data.Running.ToUniversalTime();
            PercentageDone = data.Progress;
        }

        public Guid JobDefinitionId { get; private set; }

        public SPJobDefinition JobDefinition { get; private set; }

        /// <summary>When the run started (UTC).</summary>
        public DateTime StartTime { get; private set; }

        public int PercentageDone { get; private set; }
    }

    /// <summary>The jobs of a parent the timer is running now.</summary>
    public class SPRunningJobCollection : IEnumerable<SPRunningJob>
    {
        private readonly Guid parentId;

        internal SPRunningJobCollection()
            : this(Guid.Empty)
        {
        }

        internal SPRunningJobCollection(Guid parentId)
        {
            this.parentId = parentId;
        }

        public IEnumerator<SPRunningJob> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.Jobs.Where(j => j.ParentId == parentId && j.Running != DateTime.MinValue).ToList().Select(j => new SPRunningJob(j)).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public abstract class SPSchedule
    {
        /// <summary>Whether the job, last run at the given time (MinValue: never), is due at the given time.</summary>
        internal abstract bool IsDue(DateTime now, DateTime lastRun);
    }

    [Serializable]
    public class SPOneTimeSchedule : SPSchedule
    {
        public DateTime Time { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return Time <= now;
        }
    }

    /// <summary>Once a day, from the begin time on.</summary>
    [Serializable]
    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }

        public int BeginMinute { get; set; }

        public int BeginSecond { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public int EndSecond { get; set; }

        /// <summary>Due when the job has not run since the day's start time last came (the timer catches up a missed run).</summary>
        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            DateTime begin = now.Date.Add(new TimeSpan(BeginHour, BeginMinute, BeginSecond));
            return lastRun < (begin > now ? begin.AddDays(-1) : begin);
        }
    }

    /// <summary>Every Interval minutes.</summary>
    [Serializable]
    public class SPMinuteSchedule : SPSchedule
    {
        public int Interval { get; set; }

        public int BeginSecond { get; set; }

        public int EndSecond { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return now - lastRun >= TimeSpan.FromMinutes(Math.Max(1, Interval));
        }

        public override string ToString()
        {
            return string.Format("every {0} minutes", Interval);
        }
    }

    /// <summary>Once an hour, from the begin minute on.</summary>
    [Serializable]
    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }

        public int EndMinute { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return (lastRun.Date < now.Date || lastRun.Hour < now.Hour) && now.Minute >= BeginMinute;
        }
    }

    /// <summary>Once a week, from the begin day and time on.</summary>
    [Serializable]
    public class SPWeeklySchedule : SPSchedule
    {
        public DayOfWeek BeginDayOfWeek { get; set; }

        public int BeginHour { get; set; }

        public int BeginMinute { get; set; }

        public int BeginSecond { get; set; }

        public DayOfWeek EndDayOfWeek { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public int EndSecond { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            DateTime begin = now.Date.AddDays(-(((int)now.DayOfWeek - (int)BeginDayOfWeek + 7) % 7)).Add(new TimeSpan(BeginHour, BeginMinute, BeginSecond));
            return begin <= now && lastRun < begin;
        }

        public override string ToString()
        {
            return string.Format("weekly on {0} at {1:00}:{2:00} ", BeginDayOfWeek, BeginHour, BeginMinute);
        }
    }

    /// <summary>Once a month, on the begin day.</summary>
    [Serializable]
    public class SPMonthlySchedule : SPSchedule
    {
        public int BeginDay { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return (lastRun.Year < now.Year || lastRun.Month < now.Month) && now.Day >= BeginDay;
        }
    }

    /// <summary>Once a month, on a week day.</summary>
    [Serializable]
    public class SPMonthlyByDaySchedule : SPSchedule
    {
        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return lastRun.Year < now.Year || lastRun.Month < now.Month;
        }
    }

    /// <summary>Once a year.</summary>
    [Serializable]
    public class SPYearlySchedule : SPSchedule
    {
        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return lastRun.Year < now.Year;
        }
    }
}
