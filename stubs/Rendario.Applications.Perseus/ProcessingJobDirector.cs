// Stand-in for the host application's processing job director: keeps the queued processing jobs (such
// as stitch jobs) in order. It runs none: the engines that would are the host's.
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus
{
    public class ProcessingJobDirector : IProcessingJobDirector
    {
        private readonly List<IJob> queue = new List<IJob>();

        public IReadOnlyList<IJob> Queue
        {
            get
            {
                lock (queue)
                    return queue.ToArray();
            }
        }

        public void QueueJob(IJob job)
        {
            lock (queue)
                queue.Add(job);
        }
    }
}
