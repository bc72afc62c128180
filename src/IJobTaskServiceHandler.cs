/*
 * Contract for tracking background job tasks per layer: tasks are added and listed per ILayer,
 * with events for changes to the task collection and to task states.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public interface IJobTaskServiceHandler
    {
        void AddBackgroundLayerTask(ILayer layer, IJobTask task);
        IList<IJobTask> GetBackgroundLayerTasks(ILayer layer);
        event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;
        event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;
    }
}
