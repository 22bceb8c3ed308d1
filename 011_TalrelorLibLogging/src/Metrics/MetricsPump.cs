/*
 * Moves metrics from a shared BlockingQueue to listener objects on a background task. Start builds
 * the listeners once from configured types, enables the pump only if at least one was built, and
 * launches a loop that takes each metric and hands it to every listener in turn. A reset event
 * marks when the loop is busy, so Dispose can wait for the current pass to end before disposing
 * the queue.
 */
using System;
using System.Linq;
using System.Threading;

namespace Talrelor.Lib.Logging.Metrics
{
    /// <summary>
    /// A pump object used to pull <see cref="Metric"/>s from the queue and push them to the configured listeners.
    /// </summary>
    internal class MetricsPump : IDisposable
    {
        /// <summary>
        /// Static, so deliveries from all pumps in the process are serialised and no listener is
        /// called by two pumps at once.
        /// </summary>
        private static readonly object staticLocker = new object();

        private readonly BlockingQueue<Metric> queue;

        private bool isDisposed;

        private bool isEnabled;

        System.Collections.Generic.List<IMetricsListener> listeners;

        /// <summary>
        /// Starts set; it is cleared while the worker dequeues and delivers, and set again after
        /// each pass.
        /// </summary>
        private readonly ManualResetEventSlim availableToDispose = new ManualResetEventSlim(true);

        public MetricsPump(BlockingQueue<Metric> queue)
        {
            this.queue = queue;
            
            isDisposed = false;
            isEnabled = false;
        }

        public void Dispose()
        {
            // Waits at most 10 seconds; a worker still blocked in Dequeue keeps the event cleared
            // unless the queue was disposed first, as MetricsLogger does.
            availableToDispose.Wait(10 * 1000);
            if (isDisposed) return;

            isDisposed = true;
            queue.Dispose();
        }

        public void Start()
        {
            ScanConfigForListeners();
            // With no listeners, isEnabled stays false and the task started below ends at once,
            // leaving queued metrics unread.
            if (listeners.Any()) isEnabled = true;

            System.Threading.Tasks.Task.Factory.StartNew(ListenersReceive);
        }

        private void ListenersReceive()
        {
            while (!queue.Disposed  && isEnabled)
            {
                try
                {
                    availableToDispose.Reset();
                    Metric metric = queue.Dequeue();

                    // Null comes back when the queue was disposed during the wait; the loop
                    // condition then ends the worker after the finally block sets the event.
                    if (metric == null)
                    {
                        continue;
                    }

                    lock (staticLocker)
                    {
                        // call listeners to receive the Metric
                        foreach (IMetricsListener listener in listeners)
                        {
                            try
                            {
                                listener.Receive(metric);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(LogLevel.Warn, ex.ToString());
                            }
                        }
                    }
                }
                finally
                {
                    availableToDispose.Set();
                }
            }
        }

        private void ScanConfigForListeners()
        {
            if (listeners == null)
            {
                listeners = new System.Collections.Generic.List<IMetricsListener>();
                Configuration config = new Configuration();

                // Each type needs a public parameterless constructor; types without one are
                // skipped without a message, and constructor failures are logged as warnings.
                foreach (System.Type type in config.MetricsListeners)
                {
                    System.Reflection.ConstructorInfo ctor = type.GetConstructor(new System.Type[0]);

                    if (ctor != null)
                    {
                        try
                        {
                            IMetricsListener listener = ctor.Invoke(new object[0]) as IMetricsListener;
                            if (listener != null) listeners.Add(listener);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write(LogLevel.Warn, ex.ToString());
                        }
                    }
                }
            }
        }
    }
}
