/*
 * Pairs one action with its schedule and starts the action on a fresh thread whenever it is handed
 * a matching time, unless the previous run's thread is still alive.
 */
using System;
using System.Threading;


namespace Maps.Plugins.Services.AutoUpdateService.Cron
{
    public class CronJob:ICronJob
    {
        private readonly ThreadStart threadStart;
        private readonly ICronSchedule cronSchedule = new CronSchedule();
        private Thread thread;
        private object executeLock = new object();

        public CronJob(string schedule,ThreadStart threadStart)
        {
            cronSchedule = new CronSchedule(schedule);
            this.threadStart = threadStart;
            // This initial thread is never started, so IsAlive is false on the first Execute.
            thread = new Thread(threadStart);
        }
        
        public void Execute(DateTime dateTime)
        {
            // The lock keeps overlapping timer ticks from both passing the IsAlive test and
            // starting two runs.
            lock (this.executeLock)
            {
                if (cronSchedule.IsTime(dateTime) == false) { return; }
                if (thread.IsAlive) { return; }

                thread = new Thread(threadStart);
                thread.Start();
            }
        }

        /// <summary>
        /// Aborts only the thread from the most recent run.
        /// </summary>
        public void Abort()
        {
            thread.Abort();
        }
    }
}
