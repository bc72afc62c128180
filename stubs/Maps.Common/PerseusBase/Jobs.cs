// Stand-in for the Maps common library's job contracts (Maps.Common.PerseusBase): jobs, the engines
// that run them, the managers that keep them in the project, the acquisition job kinds and the
// event arguments of engines and directors.
using System;
using System.Collections.Generic;

namespace Maps.Common.PerseusBase
{
    public interface IJob
    {
        Guid Guid { get; }
    }

    /// <summary>A job that a job manager stores in the project.</summary>
    public interface IPersistableJob : IJob
    {
    }

    public interface IJobEngine
    {
        Guid EngineGuid { get; }
        IJob CurrentJob { get; }
        bool CanStart { get; }
        event EventHandler CanStartChanged;
        bool CanServeJob(IJob job);
        bool UsesMicroscope { get; }
        bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback);
        void Start(IJob job);
        void Stop();
        bool SupportsStop { get; }
        JobState State { get; }
        event EventHandler StateChanged;
        double Progress { get; }
        event EventHandler ProgressChanged;
        event EventHandler Stopped;
        event EventHandler Completed;
        string CurrentActivityDescription { get; }
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler<WarningEventArgs> Warning;
        event EventHandler<JobErrorEventArgs> Error;
    }

    public interface IJobManager
    {
        Guid PluginGuid { get; }
        bool CanServe(IJob job);
        IJob LoadJob(Guid jobGuid);
        void SaveJob(IJob job);
        void DisposeJob(IJob job);
        void RemoveJob(IJob job);
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message, bool canContinue)
        {
            Message = message;
            CanContinue = canContinue;
        }

        public string Message { get; }

        /// <summary>A handler sets it to false to stop the job.</summary>
        public bool CanContinue { get; set; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception) { Exception = exception; }

        public Exception Exception { get; }
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job) { Job = job; }

        public IJob Job { get; }
    }

    public interface IAcquisitionJob : IJob
    {
    }

    /// <summary>An acquisition of one tile layer.</summary>
    public interface ISingleAcquisitionJob : IAcquisitionJob
    {
        Guid TileLayerGuid { get; }
    }

    /// <summary>An acquisition of several tile layers.</summary>
    public interface IMultiAcquisitionJob : IAcquisitionJob
    {
        IEnumerable<Guid> TileLayerGuids { get; }
    }

    /// <summary>A quick preview of tiles, not a real acquisition.</summary>
    public interface ITilePreviewJob : IAcquisitionJob
    {
    }
}
