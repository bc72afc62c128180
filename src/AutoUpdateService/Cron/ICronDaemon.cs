/*
 * Declares a disposable scheduler contract that takes actions keyed by a schedule string and can
 * be started and stopped.
 */
using System;
using System.Threading;

namespace Maps.Plugins.Services.AutoUpdateService.Cron
{
    public interface ICronDaemon : IDisposable
    {
        void AddJob(string schedule, ThreadStart action);

        void Start();

        void Stop();
    }
}
