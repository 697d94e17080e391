// Part of the stand-in for the Rhino host program (see Program.cs): the one UI thread, with a
// SynchronizationContext, so awaits in UI code come back to it as they do in Rhino.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RhinoHost
{
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Unhandled exception on the UI thread: {ex}");
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        /// <summary>Runs the action on the UI thread and waits for it; exceptions come back to the caller.</summary>
        public void Run(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
        }
    }
}
