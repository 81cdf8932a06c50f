// Stand-in for SharePoint 2010's timer (Microsoft.SharePoint.Administration): job definitions with
// their one-time schedules, kept in the farm (see README), and the timer service, which runs in the
// web host: every few seconds (GRASP_TIMER_INTERVAL, default 5; 0: no timer) it runs the Execute of
// each job whose one-time schedule is due, once, and then removes the job, as SharePoint does with
// one-time jobs.
using System;
using System.Linq;
using System.Threading;
using System.Web;

namespace Microsoft.SharePoint.Administration
{
    public abstract class SPSchedule { }

    public class SPOneTimeSchedule : SPSchedule
    {
        private DateTime time;

        public SPOneTimeSchedule(DateTime time)
        {
            this.time = time;
        }

        public DateTime Time { get { return time; } }
    }

    public enum SPJobLockType { Job }

    /// <summary>A timer job of a web application; Update saves it with its schedule.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        private SPSchedule schedule;
        private string title;

        protected SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication)
        {
        }

        public string Title { get { return title ?? Name; } set { title = value; } }
        public SPSchedule Schedule { get { return schedule; } set { schedule = value; } }

        public virtual void Execute(Guid targetInstanceId) { }
    }

    public partial class SPWebApplication
    {
        /// <summary>The job definitions of the web application.</summary>
        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions
        {
            get { return new SPPersistedObjectCollection<SPJobDefinition>(() => Farm.Objects.OfType<SPJobDefinition>().Where(j => j.Parent != null && j.Parent.Id == Id)); }
        }
    }

    /// <summary>Central Administration's web application.</summary>
    public static class SPAdministrationWebApplication
    {
        public static SPWebApplication Local
        {
            get { return SPFarm.Local.WebApplications.First(w => w.IsAdministrationWebApplication); }
        }
    }

    /// <summary>The timer service, started by the web host (web.config's httpModules).</summary>
    public class SPTimerService : IHttpModule
    {
        private static Timer timer;

        public void Init(HttpApplication application)
        {
            lock (typeof(SPTimerService))
            {
                int seconds = int.Parse(SPFarm.Setting("GRASP_TIMER_INTERVAL", "5"));
                if (timer != null || seconds <= 0) return;
                timer = new Timer(_ => RunDueJobs(), null, seconds * 1000, seconds * 1000);
            }
        }

        /// <summary>Runs each job whose one-time schedule is due, once; the job is gone when it has run.</summary>
        internal static void RunDueJobs()
        {
            if (!Monitor.TryEnter(typeof(SPJobDefinition))) return;
            try
            {
                foreach (SPJobDefinition job in SPFarm.Local.Objects.OfType<SPJobDefinition>().ToList())
                {
                    SPOneTimeSchedule once = job.Schedule as SPOneTimeSchedule;
                    if (once == null || once.Time > DateTime.Now) continue;
                    try
                    {
                        Console.Error.WriteLine("Running the timer job " + job.Name);
                        job.Execute(Guid.Empty);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("The timer job " + job.Name + " failed: " + e);
                    }
                    finally
                    {
                        job.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The timer failed: " + e);
            }
            finally
            {
                Monitor.Exit(typeof(SPJobDefinition));
            }
        }

        public void Dispose() { }
    }
}
