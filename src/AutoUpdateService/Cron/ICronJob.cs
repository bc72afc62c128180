/*
 * Declares a job contract that runs for a given time and can be aborted.
 */
using System;

namespace Maps.Plugins.Services.AutoUpdateService.Cron
{
    public interface ICronJob
    {
        void Execute(DateTime date_time);
        void Abort();
    }
}
