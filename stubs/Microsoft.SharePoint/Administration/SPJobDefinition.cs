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

        public Guid Id { get; private set; }

        public string Name { get; set; }

        /// <summary>The SPService or SPWebApplication the job is registered under.</summary>
        public object Parent { get; private set; }

        public SPJobLockType LockType { get; private set; }

        public SPSchedule Schedule { get; set; }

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
            job.Parent = data.ParentId == FarmData.Current.WebApplication.Id ? (object)new SPWebApplication(FarmData.Current.WebApplication) : SPWebService.ContentService;
            job.LockType = data.LockType;
            job.Schedule = data.Schedule;
            job.LastRunTime = data.LastRun;
            return job;
        }

        /// <summary>Whether the job is due now by its schedule.</summary>
        internal bool IsDue(DateTime now)
        {
            return Schedule != null && Schedule.IsDue(now, LastRunTime);
        }

        /// <summary>Records that the timer ran the job.</summary>
        internal void Ran(DateTime time)
        {
            lock (FarmData.Current.SyncRoot)
            {
                JobData data = FarmData.Current.Jobs.FirstOrDefault(j => j.Id == Id);
                if (data != null)
                {
                    data.LastRun = time;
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
        private SPRunningJob()
        {
        }

        public Guid JobDefinitionId { get; private set; }
    }

    /// <summary>Jobs running now: none, since the host's timer runs each job to its end inside its own verb.</summary>
    public class SPRunningJobCollection : IEnumerable<SPRunningJob>
    {
        internal SPRunningJobCollection()
        {
        }

        public IEnumerator<SPRunningJob> GetEnumerator()
        {
            return Enumerable.Empty<SPRunningJob>().GetEnumerator();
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

    /// <summary>Once a day, from the begin hour on.</summary>
    [Serializable]
    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }

        internal override bool IsDue(DateTime now, DateTime lastRun)
        {
            return lastRun.Date < now.Date && now.Hour >= BeginHour;
        }
    }
}
