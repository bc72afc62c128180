/*
 * Declares a schedule contract that checks an expression string and tests whether a given time
 * matches.
 */
using System;

namespace Maps.Plugins.Services.AutoUpdateService.Cron
{
    public interface ICronSchedule
    {
        bool isValid(string expression);
        bool IsTime(DateTime date_time);
    }
}
