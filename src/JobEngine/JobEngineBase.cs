/*
 * Base for job engines that run one job at a time on a thread-pool thread. Start validates the
 * job, makes it current, resets progress, sets Running and queues the worker. The worker calls the
 * subclass's AcquireCurrentJob, then sets progress to 1 and the state back to Ready, and raises
 * Completed or Error. State and Progress setters raise events only on change and write the value
 * through to the current job when it is a JobBase. The current job is cleared at the end only if
 * no other job was started meanwhile.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Base;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;

namespace Maps.Plugins.Services.JobEngine
{
    public abstract class JobEngineBase : IJobEngine
    {
        #region Fields

        /// <summary>
        /// Read and written from both the caller's thread and the worker thread; the worker clears
        /// it with Interlocked.CompareExchange.
        /// </summary>
        private IJob currentJob;
        private bool canStart;
        private JobState jobState;
        private double progress;
        private string currentActivityDescription;

        #endregion

        #region Constructor

        protected JobEngineBase()
        {
        }

        #endregion

        #region IJobEngine

        public abstract Guid EngineGuid { get; }

        public IJob CurrentJob => currentJob;

        public bool CanStart
        {
            get { return canStart; }
            // Raises CanStartChanged only on an actual change, so subclasses can assign it freely.
            protected set
            {
                if (canStart != value)
                {
                    canStart = value;
                    OnCanStartChanged();
                }
            }
        }

        public event EventHandler CanStartChanged;

        private void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        public abstract bool CanServeJob(IJob job);

        public abstract bool UsesMicroscope { get; }

        public abstract bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback);

        /// <summary>
        /// No guard stops a second Start while a job runs; the new job simply replaces currentJob,
        /// and the older worker then leaves it alone at the end.
        /// </summary>
        public void Start(IJob job)
        {
            if (CanServeJob(job) == false)
            {
                throw new ArgumentException("Wrong job type.");
            }
            // Progress is reset after currentJob is assigned, so the reset is not written to the
            // previous job, which may still be finishing (e.g. when started from its Completed handler).
            currentJob = job;
            Progress = 0;
            State = JobState.Running;
            // The job is passed as the work-item state so the worker knows which job it started,
            // even if currentJob changes before it finishes.
            ThreadPool.QueueUserWorkItem(AcquireCurrentJob, job);
        }

        /// <summary>
        /// Engines that report SupportsStop must override this; the base always throws.
        /// </summary>
        public virtual void Stop()
        {
            throw new NotSupportedException();
        }

        public abstract bool SupportsStop { get; }

        public JobState State
        {
            get { return jobState; }
            // Write-through happens before StateChanged fires, so handlers already see the new
            // state on the job.
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    UpdateJobState(value);
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public double Progress
        {
            get { return progress; }
            // Equality is tested with a delta, so tiny changes raise no event and are not written
            // to the job.
            protected set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(progress, value))
                {
                    progress = value;
                    UpdateJobProgress(value);
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;

        private void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Completed;

        /// <summary>
        /// Marks the finished job, not one that a StateChanged handler has started meanwhile.
        /// </summary>
        private void OnCompleted(IJob job)
        {
            if (job is JobBase)
            {
                ((JobBase)job).JobState = JobState.Completed;
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            protected set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// When nobody listens the warning is accepted as continuable; otherwise the handlers'
        /// final value of e.CanContinue is returned, starting from true.
        /// </summary>
        protected void OnWarning(string warningMessage, out bool canContinue)
        {
            if (Warning != null) {
                var e = new WarningEventArgs(warningMessage, true);
                Warning(this, e);

                canContinue = e.CanContinue;
            } else {
                canContinue = true;
            }
        }

        public event EventHandler<JobErrorEventArgs> Error;

        private void OnError(Exception ex)
        {
            Error?.Invoke(this, new JobErrorEventArgs(ex));
        }
        #endregion

        #region Work thread

        /// <summary>
        /// Runs on a thread-pool thread. Subclass exceptions are caught and logged here, so they
        /// never escape the work item.
        /// </summary>
        private void AcquireCurrentJob(object startedJob)
        {
            try
            {
                AcquireCurrentJob();
                // On success Ready is set before Completed is raised. On error, Error is raised
                // before Ready, so Error handlers still see Running.
                Progress = 1;
                State = JobState.Ready;
                CurrentActivityDescription = "Job done";
                OnCompleted((IJob)startedJob);
            }
            catch (Exception ex)
            {
                Log.Error("Exception while acquiring current job.", ex);
                Progress = 1;
                CurrentActivityDescription = "Job error";
                OnError(ex);
                State = JobState.Ready;
            }
            // Cleared last, because the state and progress updates above write through to the job;
            // a job started meanwhile (e.g. by a Completed handler) is kept.
            Interlocked.CompareExchange(ref currentJob, null, (IJob)startedJob);
        }

        /// <summary>
        /// Does the actual work of the current job on the worker thread, reporting through Progress
        /// and CurrentActivityDescription; any exception marks the job as failed.
        /// </summary>
        protected abstract void AcquireCurrentJob();

        #endregion

        #region Helper methods

        /// <summary>
        /// Sets JobState on current job if it is instance of JobBase
        /// </summary>
        /// <param name="state"></param>
        protected void UpdateJobState(JobState state)
        {
            // Does nothing when no job is current or the job is not a JobBase.
            var job = currentJob as JobBase;
            if (job != null)
            {
                job.JobState = state;
            }
        }

        /// <summary>
        /// Sets job progress on current job if it is instance of JobBase
        /// </summary>
        /// <param name="progress"></param>
        protected void UpdateJobProgress(double progress)
        {
            var job = currentJob as JobBase;
            if (job != null)
            {
                job.Progress = progress;
            }
        }

        #endregion
    }
}
