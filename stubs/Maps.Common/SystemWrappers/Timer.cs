// Stand-in for the Maps common library's timer wrapper (Maps.Common.SystemWrappers.Timer): a
// System.Timers.Timer behind an interface that tests can replace.
using System;
using System.Timers;

namespace Maps.Common.SystemWrappers.Timer
{
    public interface ITimer : IDisposable
    {
        bool AutoReset { get; set; }
        bool Enabled { get; set; }
        event ElapsedEventHandler Elapsed;
        void Start();
        void Stop();
    }

    public class TimerWrapper : ITimer
    {
        private readonly System.Timers.Timer timer;

        public TimerWrapper(double interval)
        {
            timer = new System.Timers.Timer(interval);
        }

        public bool AutoReset
        {
            get => timer.AutoReset;
            set => timer.AutoReset = value;
        }

        public bool Enabled
        {
            get => timer.Enabled;
            set => timer.Enabled = value;
        }

        public event ElapsedEventHandler Elapsed
        {
            add => timer.Elapsed += value;
            remove => timer.Elapsed -= value;
        }

        public void Start() => timer.Start();

        public void Stop() => timer.Stop();

        public void Dispose() => timer.Dispose();
    }
}
