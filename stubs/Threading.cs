// Stand-in of the phone's UI thread (System.Windows.Threading), not the real one: a queue and timers
// that PhoneStandIn.Host runs on its own thread between and during the user's commands.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        internal readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();

        /// <summary>The dispatcher of the app that the host runs now.</summary>
        internal static Dispatcher Current { get; set; }

        /// <summary>Queues the action for the UI thread; safe from any thread.</summary>
        public void BeginInvoke(Action a) => queue.Enqueue(a);

        /// <summary>Runs what was queued until now, then the timers that are due.</summary>
        internal void Pump()
        {
            for (int count = queue.Count; count > 0 && queue.TryDequeue(out var action); count--)
                action();
            foreach (var timer in timers.ToArray())
                timer.RunIfDue();
        }
    }

    public class DispatcherTimer
    {
        private readonly Dispatcher dispatcher = Dispatcher.Current;
        private DateTime next;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            next = DateTime.UtcNow + Interval;
            if (!dispatcher.timers.Contains(this))
                dispatcher.timers.Add(this);
        }

        public void Stop() => dispatcher.timers.Remove(this);

        internal void RunIfDue()
        {
            if (DateTime.UtcNow < next)
                return;
            next = DateTime.UtcNow + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
