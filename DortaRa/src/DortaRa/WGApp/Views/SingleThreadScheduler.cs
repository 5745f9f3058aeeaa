using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Runs its tasks one after another, in order, on one background thread of its own (a COM
    /// single-threaded apartment, as the shell icon calls want).
    /// </summary>
    class SingleThreadScheduler : TaskScheduler
    {
        readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        readonly int _maximumConcurrencyLevel;

        public SingleThreadScheduler(int maximumConcurrencyLevel)
        {
            _maximumConcurrencyLevel = maximumConcurrencyLevel;
            var thread = new Thread(() =>
            {
                foreach (var task in _tasks.GetConsumingEnumerable())
                    TryExecuteTask(task);
            })
            {
                IsBackground = true,
                Name = nameof(SingleThreadScheduler),
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public override int MaximumConcurrencyLevel => _maximumConcurrencyLevel;

        protected override void QueueTask(Task task) => _tasks.Add(task);

        /// <summary>
        /// Tasks never run inline, so every task runs on the scheduler's own thread.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();
    }
}
