using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services.AutoUpdateService.Cron
{
    /// <summary>
    /// A five-field cron expression: minute (0-59), hour (0-23), day of month (1-31), month (1-12)
    /// and day of week (0-6, Sunday is 0). Each field is "*", a value, a range "a-b", a step "*/n"
    /// or "a-b/n", or a comma-separated list of these. A moment is the time when every field
    /// matches it. A schedule made without an expression matches no moment.
    /// </summary>
    public class CronSchedule : ICronSchedule
    {
        private static readonly int[] Minimums = { 0, 0, 1, 1, 0 };
        private static readonly int[] Maximums = { 59, 23, 31, 12, 6 };

        private readonly List<HashSet<int>> fields = new List<HashSet<int>>();

        public CronSchedule()
        {
        }

        public CronSchedule(string expression)
        {
            if (!isValid(expression))
            {
                throw new ArgumentException("Invalid cron expression: " + expression, nameof(expression));
            }

            var parts = Split(expression);
            for (int i = 0; i < parts.Length; i++)
            {
                fields.Add(ParseField(parts[i], Minimums[i], Maximums[i]));
            }
        }

        public bool isValid(string expression)
        {
            if (expression == null)
            {
                return false;
            }

            var parts = Split(expression);
            if (parts.Length != 5)
            {
                return false;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                if (ParseField(parts[i], Minimums[i], Maximums[i]) == null)
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsTime(DateTime date_time)
        {
            if (fields.Count == 0)
            {
                return false;
            }

            return fields[0].Contains(date_time.Minute) &&
                   fields[1].Contains(date_time.Hour) &&
                   fields[2].Contains(date_time.Day) &&
                   fields[3].Contains(date_time.Month) &&
                   fields[4].Contains((int)date_time.DayOfWeek);
        }

        private static string[] Split(string expression)
        {
            return expression.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The values a field allows, or null when it is not valid.</summary>
        private static HashSet<int> ParseField(string field, int minimum, int maximum)
        {
            var values = new HashSet<int>();
            foreach (var item in field.Split(','))
            {
                var rangeAndStep = item.Split('/');
                if (rangeAndStep.Length > 2)
                {
                    return null;
                }

                int step = 1;
                if (rangeAndStep.Length == 2 && (!int.TryParse(rangeAndStep[1], out step) || step < 1))
                {
                    return null;
                }

                int first, last;
                var range = rangeAndStep[0];
                if (range == "*")
                {
                    first = minimum;
                    last = maximum;
                }
                else
                {
                    var bounds = range.Split('-');
                    if (bounds.Length > 2 || !int.TryParse(bounds[0], out first))
                    {
                        return null;
                    }

                    last = first;
                    if (bounds.Length == 2 && !int.TryParse(bounds[1], out last))
                    {
                        return null;
                    }

                    // A single value with a step runs from that value to the field's end.
                    if (bounds.Length == 1 && rangeAndStep.Length == 2)
                    {
                        last = maximum;
                    }
                }

                if (first < minimum || last > maximum || first > last)
                {
                    return null;
                }

                for (int value = first; value <= last; value += step)
                {
                    values.Add(value);
                }
            }

            return values;
        }
    }
}
