// Stands in for SharePoint Server's object model (written for this project): timer job definitions, their schedules
// and the timer service that runs them. A host runs the due jobs with SPTimerService.RunDueJobs() (e.g. every few
// seconds): each stored job whose next occurrence after its last run (or after it was first stored) has come, and
// that targets no server or this one, is executed; a one-time job is deleted after its run. Failures are written
// to the console and returned in the job history, as the timer service records them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None,
        Job
    }

    public abstract class SPSchedule
    {
        /// <summary>The first time after datum at which the schedule fires.</summary>
        public abstract DateTime NextOccurrence(DateTime datum);
    }

    public sealed class SPMinuteSchedule : SPSchedule
    {
        [Persisted] public int BeginSecond;
        [Persisted] public int Interval;

        public override DateTime NextOccurrence(DateTime datum)
        {
            var minute = new DateTime(datum.Year, datum.Month, datum.Day, datum.Hour, datum.Minute, 0, datum.Kind);
            var next = minute.AddSeconds(BeginSecond);
            while (next <= datum)
                next = next.AddMinutes(Math.Max(1, Interval));
            return next;
        }
    }

    public sealed class SPDailySchedule : SPSchedule
    {
        [Persisted] public int BeginHour;

        public override DateTime NextOccurrence(DateTime datum)
        {
            var next = datum.Date.AddHours(BeginHour);
            return next > datum ? next : next.AddDays(1);
        }
    }

    public sealed class SPOneTimeSchedule : SPSchedule
    {
        [Persisted] private DateTime time;

        private SPOneTimeSchedule()
        {
        }

        public SPOneTimeSchedule(DateTime time)
        {
            this.time = time;
        }

        public override DateTime NextOccurrence(DateTime datum)
        {
            return time;
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        [Persisted] private SPServer server;
        [Persisted] private SPJobLockType lockType;
        [Persisted] private string title;
        [Persisted] private SPSchedule schedule;
        [Persisted] private DateTime scheduledFrom;
        [Persisted] private DateTime? lastRunTime;

        protected SPJobDefinition()
        {
        }

        protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication)
        {
            this.server = server;
            this.lockType = lockType;
        }

        protected SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service)
        {
            this.server = server;
            this.lockType = lockType;
        }

        public string Title
        {
            get => title ?? Name;
            set => title = value;
        }

        public override string DisplayName => Title;

        public SPSchedule Schedule
        {
            get => schedule;
            set => schedule = value;
        }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        protected virtual bool HasAdditionalUpdateAccess()
        {
            return false;
        }

        public override void Update()
        {
            if (!IsStored)
                scheduledFrom = DateTime.Now;
            base.Update();
        }

        internal bool IsDue(DateTime now)
        {
            return schedule != null && (server == null || server.Id == SPServer.Local?.Id)
                   && schedule.NextOccurrence(lastRunTime ?? scheduledFrom) <= now;
        }

        internal void Ran(DateTime now)
        {
            lastRunTime = now;
        }
    }

    /// <summary>A one-time job that starts (or stops) a service instance on its server.</summary>
    public sealed class SPServiceInstanceJobDefinition : SPJobDefinition
    {
        [Persisted] private SPServiceInstance serviceInstance;
        [Persisted] private bool provisionInstance;

        private SPServiceInstanceJobDefinition()
        {
        }

        public SPServiceInstanceJobDefinition(SPServiceInstance serviceInstance, bool provisionInstance)
            : base("job-service-instance-" + serviceInstance.Id, serviceInstance.Service, serviceInstance.Server, SPJobLockType.None)
        {
            this.serviceInstance = serviceInstance;
            this.provisionInstance = provisionInstance;
        }

        public override void Execute(Guid targetInstanceId)
        {
            if (provisionInstance)
                serviceInstance.Provision();
            else
                serviceInstance.Unprovision();
        }
    }

    public enum SPRunningJobStatus
    {
        Succeeded,
        Failed
    }

    public sealed class SPJobHistory
    {
        internal SPJobHistory(SPJobDefinition job, DateTime startTime)
        {
            JobDefinitionId = job.Id;
            JobDefinitionTitle = job.Title;
            StartTime = startTime;
        }

        public Guid JobDefinitionId { get; }

        public string JobDefinitionTitle { get; }

        public DateTime StartTime { get; }

        public SPRunningJobStatus Status { get; internal set; }

        public string ErrorMessage { get; internal set; }
    }

    public static class SPTimerService
    {
        private static readonly object Running = new object();

        /// <summary>Runs every job of the farm that is due at <paramref name="now"/> (default: the current time).</summary>
        public static IList<SPJobHistory> RunDueJobs(DateTime? now = null)
        {
            var at = now ?? DateTime.Now;
            var history = new List<SPJobHistory>();
            lock (Running)
            {
                foreach (var job in SPFarm.Local.All<SPJobDefinition>().Where(j => j.IsDue(at)))
                {
                    var entry = new SPJobHistory(job, DateTime.Now);
                    history.Add(entry);
                    try
                    {
                        job.Execute(Guid.Empty);
                    }
                    catch (Exception ex)
                    {
                        entry.Status = SPRunningJobStatus.Failed;
                        entry.ErrorMessage = ex.GetBaseException().Message;
                        Diagnostics.Write("Timer", TraceSeverity.High, "Job '" + job.Title + "' failed: " + ex);
                    }

                    job.Ran(at);
                    if (job.Schedule is SPOneTimeSchedule)
                        job.Delete();
                    else if (job.IsStored)
                        job.Update();
                }
            }

            return history;
        }
    }
}
