/*
 * Runs registered jobs on a cron-style schedule. A 30-second repeating timer ticks, and whenever
 * the clock has moved to a new minute since the last one acted on, it hands the current time to
 * every job. Each job then decides for itself whether that time matches its schedule. Stop halts
 * the timer and aborts the jobs' threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace Maps.Plugins.Services.AutoUpdateService.Cron {
	public class CronDaemon : ICronDaemon, IDisposable {
		private readonly System.Timers.Timer timer = new System.Timers.Timer(30000);
		private readonly List<ICronJob> cronJobs = new List<ICronJob>();
		private DateTime last = DateTime.Now;

		public CronDaemon() {
			timer.AutoReset = true;
			timer.Elapsed += TimerElapsed;
		}

		public void AddJob(string schedule, ThreadStart action) {
			var cronJob = new CronJob(schedule, action);
			cronJobs.Add(cronJob);
		}

		public void Start() {
			timer.Start();
		}

		public void Stop() {
			timer.Stop();
			foreach (ICronJob job in cronJobs) {
				job.Abort();
			}
		}

		private void TimerElapsed(object sender, ElapsedEventArgs e) {
			// With 30-second ticks, each minute is seen at least once, and this check lets only
			// its first tick run the jobs.
			if (DateTime.Now.Minute != last.Minute) {
				last = DateTime.Now;
				foreach (ICronJob job in cronJobs) {
					job.Execute(DateTime.Now);
				}
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				timer?.Dispose();
			}
		}

		~CronDaemon() {
			Dispose(false);
		}
	}
}
