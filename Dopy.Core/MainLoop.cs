/*
 * Runs queued callbacks one at a time on a single background thread and exposes that thread as the
 * app's dispatcher. One blocking queue is shared by the public Post and Invoke methods and a
 * private SynchronizationContext installed on that thread, so work posted through either path runs
 * in FIFO order. Start must be called before anything queued runs; Stop closes the queue, and the
 * thread drains the remaining items and exits. Invoke and Send block the caller until the item has
 * run, except when called from the loop thread itself, where they run inline.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Dopy.Core
{
    /// <summary>
    /// A dedicated background thread that runs a SynchronizationContext pump, exposed as an
    /// <see cref="Platform.IDispatcher"/>.
    /// </summary>
    public sealed class MainLoop : Platform.IDispatcher
    {
        private readonly Thread _thread;
        private readonly SingleThreadSyncContext _ctx;
        /// <summary>
        /// Shared with _ctx, so items posted through the context and through Invoke land in the
        /// same FIFO queue.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback cb, object? state)> _q;

        public MainLoop(string name = "DopyMainLoop")
        {
            _q = new BlockingCollection<(SendOrPostCallback cb, object? state)>();
            _ctx = new SingleThreadSyncContext(_q);
            // A background thread, so a running loop does not keep the process alive on exit.
            _thread = new Thread(Run) { IsBackground = true, Name = name };
        }

        /// <summary>
        /// Items queued before Start are kept and run once the thread starts.
        /// </summary>
        public void Start() => _thread.Start();

        public void Post(Action action)
        {
            // Goes through the context's Post, which swallows the InvalidOperationException thrown
            // after Stop, so late posts are dropped silently.
            _ctx.Post(_ => action(), null);
        }

        public T Invoke<T>(Func<T> func)
        {
            // Runs inline when already on the loop thread; queuing and then waiting would block
            // the only thread that could run the item.
            if (SynchronizationContext.Current == _ctx)
                return func();

            var tcs = new TaskCompletionSource<T>();
            // Added straight to the queue, so a call after Stop throws here instead of waiting
            // forever.
            _q.Add((_ =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception e) { tcs.SetException(e); }
            }, null));
            // Blocks the caller until the loop has run func; GetResult rethrows func's own
            // exception here rather than an AggregateException.
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reuses the generic Invoke with a dummy null result, so it inherits the same inline and
        /// blocking behavior.
        /// </summary>
        public void Invoke(Action action)
        {
            Invoke<object?>(() => {
                action();
                return null;
            });
        }

        /// <summary>
        /// Another name for Post, for the dispatcher interface.
        /// </summary>
        public void InvokeAsyncFireAndForget(Action action)
        {
            Post(action);
        }

        public void Stop()
        {
            // After this, new posts are silently dropped and the loop drains what is queued then
            // exits; an Invoke or Send issued after Stop throws InvalidOperationException.
            _q.CompleteAdding();
        }

        /// <summary>
        /// The context is installed first, so callbacks and their continuations see _ctx as current
        /// and Invoke or Send made from inside them run inline.
        /// </summary>
        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(_ctx);
            try
            {
                // The enumeration waits for items and ends only after CompleteAdding has been
                // called and the queue is empty.
                foreach (var (cb, state) in _q.GetConsumingEnumerable())
                {
                    // A throwing callback is logged and skipped so the loop keeps running;
                    // Invoke's wrapper catches its own errors first, so those reach the caller
                    // instead.
                    try { cb(state); }
                    catch (Exception e) { Log.Error($"main loop callback error: {e.Message}"); }
                }
            }
            catch (InvalidOperationException) { /* closed */ }
        }

        private sealed class SingleThreadSyncContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback cb, object? state)> _q;
            public SingleThreadSyncContext(BlockingCollection<(SendOrPostCallback cb, object? state)> q) { _q = q; }
            public override void Post(SendOrPostCallback d, object? state)
            {
                try { _q.Add((d, state)); } catch (InvalidOperationException) { }
            }
            public override void Send(SendOrPostCallback d, object? state)
            {
                // Same inline rule as Invoke, to avoid waiting on the thread that is doing the
                // waiting.
                if (SynchronizationContext.Current == this)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                // Unlike Post, the Add here is not guarded, so Send after Stop throws instead of
                // blocking forever; the finally releases the waiter even when d throws.
                _q.Add((_ => { try { d(state); } finally { done.Set(); } }, null));
                done.Wait();
            }
        }
    }
}
