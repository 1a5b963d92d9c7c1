/*
 * Repeating timer built on CancellationTokenSource. After dueTime milliseconds it runs the
 * callback with state on the thread pool, waits period milliseconds, and repeats until
 * cancellation is requested. Disposing cancels the loop.
 */
namespace MyStop.Models
{
    public sealed class Timer : CancellationTokenSource
    {
        public bool IsDisposed
        {
            get;
            private set;
        }

        public Timer(Action<object> callback, object state, int dueTime, int period)
        {
            // NotOnCanceled means that disposing before dueTime has passed stops the loop before
            // the first run.
            Task.Delay(dueTime, Token).ContinueWith(async (t, s) =>
            {
                if (s != null)
                {
                    var tuple = (Tuple<Action<object>, object?>)s;

                    // Cancellation is checked only between runs, and the period delay is not
                    // cancellable, so a run already in progress finishes and the loop can wait out
                    // one more period before it ends.
                    while (!IsCancellationRequested)
                    {
                        await Task.Run(() => tuple.Item1(tuple.Item2));
                        await Task.Delay(period);
                    }
                }
            }, Tuple.Create(callback, state), CancellationToken.None,
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        protected override void Dispose(bool disposing)
        {
                // IsDisposed is set first, whether or not disposing is true.
                IsDisposed = true;

                if (disposing)
                {
                    Cancel();
                }

                base.Dispose(disposing);

        }
    }
}
