/*
 * A thread-safe queue whose Dequeue blocks until an item arrives or the queue is disposed. Every
 * change to the contents happens under one lock object, and Enqueue and Dispose wake waiting
 * readers through Monitor pulses on that same object. After disposal Dequeue no longer waits and
 * returns default(T).
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Talrelor.Lib.Logging.Metrics
{
    /// <summary>
    /// A blocking queue.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class BlockingQueue<T> : IDisposable
    {
        private readonly Queue<T> queue;

        private readonly object sync;

        private bool isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlockingQueue&lt;T&gt;"/> class.
        /// </summary>
        public BlockingQueue()
        {
            queue = new Queue<T>();
            sync = new object();
            isDisposed = false;
        }

        public int Count { get { return queue.Count; } }

        /// <summary>
        /// Gets a value indicating whether this <see cref="BlockingQueue&lt;T&gt;"/> is disposed.
        /// </summary>
        /// <value><c>true</c> if disposed; otherwise, <c>false</c>.</value>
        public bool Disposed { get { return isDisposed; } }

        /// <summary>
        /// Clear the current queue
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                queue.Clear();
            }
        }

        /// <summary>
        /// Dequeues this instance.
        /// </summary>
        /// <returns>An <see cref="T"/> instance.</returns>
        public T Dequeue()
        {
            lock (sync)
            {
                // Loops instead of waiting once because a woken thread must check again: another
                // reader may have taken the item, or the wake may have come from Dispose.
                while (!isDisposed && queue.Count == 0)
                {
                    Monitor.Wait(sync);
                }

                // Reached with an empty queue only after disposal; the caller then gets
                // default(T), which is null for reference types such as Metric.
                T item = default(T);
                try
                {
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                }
                catch { }

                return item;
            }
        }

        /// <summary>
        /// Enqueues the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        public void Enqueue(T obj)
        {
            lock (sync)
            {
                queue.Enqueue(obj);
                // Pulse wakes one waiting reader for each item added.
                Monitor.Pulse(sync);
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                lock (sync)
                {
                    // send a signal to dequeue call which will release the waiting thread
                    queue.Clear();
                    // PulseAll releases every blocked Dequeue; each one sees isDisposed true and
                    // the cleared queue, so it returns default(T).
                    Monitor.PulseAll(sync);
                }
            }
        }
    }
}
