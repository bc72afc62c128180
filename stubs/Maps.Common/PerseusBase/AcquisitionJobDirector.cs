// Stand-in for the Maps common library's acquisition job director, which the acquisition plug-in
// provides at run time: the contract the services use and a plain director that runs and stops.
namespace Maps.Common.PerseusBase
{
    public enum JobState { Idle, Ready, Running, Completed }

    public interface IAcquisitionJobDirector
    {
        JobState State { get; }
        void Stop();
        event System.EventHandler<JobEventArgs> JobCompleted;
    }

    public class AcquisitionJobDirector : IAcquisitionJobDirector
    {
        public JobState State { get; private set; } = JobState.Idle;

        public void Start() => State = JobState.Running;

        public void Stop() => State = JobState.Idle;

        public event System.EventHandler<JobEventArgs> JobCompleted;

        /// <summary>Ends a job that was run: the director is idle again and tells of the completed job.</summary>
        public void Complete(IJob job)
        {
            State = JobState.Idle;
            JobCompleted?.Invoke(this, new JobEventArgs(job));
        }
    }
}
