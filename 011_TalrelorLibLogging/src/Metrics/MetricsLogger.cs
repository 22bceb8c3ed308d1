/*
 * Gathers metrics in a blocking queue that a background MetricsPump drains to listeners. Every
 * Report path ends in Report(Metric), which starts the pump on first use, lets a provider add its
 * details to the metric, and then enqueues it. The provider comes from the constructor or, when
 * none was given, is built from the configured type on the first report. Dispose waits for the
 * queue to drain, then releases the queue and the pump in that order.
 */
namespace Talrelor.Lib.Logging.Metrics
{
    /// <summary>
    /// Used to log a group of <see cref="Metric"/>s.
    /// </summary>
    /// <remarks>This object is thread safe.</remarks>
    internal class MetricsLogger : IMetricsLogger
    {
        private bool isDisposed;

        private IMetricsProvider provider;

        private MetricsPump pump;

        private readonly object pumpLock = new object();

        internal BlockingQueue<Metric> Queue;

        public MetricsLogger()
        {
            Queue = new BlockingQueue<Metric>();
            isDisposed = false;
        }

        /// <summary>Constructor.</summary>
        /// <param name="provider"></param>
        public MetricsLogger(IMetricsProvider provider)
        {
            this.provider = provider;
            Queue = new BlockingQueue<Metric>();
            isDisposed = false;
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            // The flag is set first, so a second Dispose returns at once.
            isDisposed = true;

            // Allow it a moment to finalise what it needs to do
            WaitForEmptyQueue(120000);

            // The wait of up to 120000 ms, two minutes, has ended by now, drained or not.
            // Disposing the queue before the pump frees the pump's worker from its blocking
            // Dequeue, which lets pump.Dispose finish before its own wait runs out.
            if (Queue != null)
            {
                Queue.Dispose();
                Queue = null;
            }
            if (pump != null)
            {
                pump.Dispose();
                pump = null;
            }
        }


        #region IMetricsLogger Members

        public void Report(string logArea, string subArea, string name, bool success, string value, string comment)
        {
            // No elapsed time, attachment or datum; default(TimeSpan) gives an ElapsedTime of 0
            // ticks.
            Report(logArea, subArea, name, default(System.TimeSpan), success, null, value, comment, null);
        }

        public void Report(string logArea, string subArea, string name, System.TimeSpan elapsedTime, string value, bool success = true,
            string comment = null)
        {
            Report(logArea, subArea, name, elapsedTime, success, null, value, comment, null);
        }

        public void Report(string logArea, string subArea, string name, System.TimeSpan elapsedTime, bool success, string filename, string value,
            string comment, Datum data)
        {
            EnsurePumpIsStarted();

            // ElapsedTime holds TimeSpan ticks of 100 ns, so 1.5 seconds is stored as 15000000.
            Metric metric = new Metric
            {
                LogArea = logArea,
                SubArea = subArea,
                Name = name,
                ElapsedTime = elapsedTime.Ticks,
                Success = success,
                Comment = comment,
                Value = value
            };

            if (filename != null) metric.AddAttachment(filename);
            if (data != null) metric.AddDatum(data);

            Report(metric);
        }

        public void Report(Metric metric)
        {
            EnsurePumpIsStarted();

            // Add auto info
            PopulateWithProviderInfo(metric);

            Queue.Enqueue(metric);
        }

        #endregion

        /// <summary>
        /// The pump is bound to the Queue that exists now and is started once per logger.
        /// </summary>
        private void EnsurePumpIsStarted()
        {
            lock (pumpLock)
            {
                if (pump == null)
                {
                    pump = new MetricsPump(Queue);
                    pump.Start();
                }
            }
        }

        /// <summary>
        /// A null provider is replaced by an instance of the configured provider type, made through
        /// its public parameterless constructor. If the type has no such constructor, nothing is
        /// populated and the lookup is tried again on the next report.
        /// </summary>
        private void PopulateWithProviderInfo(Metric metric)
        {
            if (provider == null)
            {
                Configuration config = new Configuration();
                System.Type type = config.MetricsProvider;
                System.Reflection.ConstructorInfo ctor = type.GetConstructor(new System.Type[0]);

                if (ctor != null)
                {
                    provider = ctor.Invoke(new object[0]) as IMetricsProvider;
                }
            }

            if (provider != null)
            {
                provider.Populate(metric);
            }
        }

        /// <summary>
        /// Attempts to wait for the <see cref="Metric"/> queue to be emptied
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private  bool WaitForEmptyQueue(int timeout)
        {
            // Polls every 100 ms and returns false once the timeout, in milliseconds, passes with
            // items still queued.
            System.DateTime start = System.DateTime.Now;
            while (Queue.Count > 0)
            {
                if ((System.DateTime.Now - start).TotalMilliseconds > timeout) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }
    }
}
