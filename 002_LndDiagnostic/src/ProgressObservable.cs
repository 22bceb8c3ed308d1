/*
 * Offers the progress of a Diagnostics run: each observer gets one ProgressRecord as each
 * collector's result comes in, then OnCompleted after the last one. If the task that starts the
 * collectors fails, the observer gets OnError instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic
{
    public class ProgressObservable : IObservable<ProgressRecord>
    {
        /// <summary>
        /// Stops forwarding to one observer: continuations that have not run yet are cancelled.
        /// </summary>
        class Unsubscriber : IDisposable
        {
            readonly CancellationTokenSource cts;

            public Unsubscriber(CancellationTokenSource cts)
            {
                this.cts = cts;
            }

            public void Dispose()
            {
                cts.Cancel();
            }
        }

        readonly Task<Task<DiagnosticResult>[]> tasks;

        public ProgressObservable(Task<Task<DiagnosticResult>[]> tasks)
        {
            this.tasks = tasks;
        }

        public IDisposable Subscribe(IObserver<ProgressRecord> observer)
        {
            var cts = new CancellationTokenSource();

            tasks.ContinueWith
            (t =>
            {
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    observer.OnError((Exception)t.Exception ?? new OperationCanceledException());
                    return;
                }

                var all = t.Result;

                if (all.Length == 0)
                {
                    observer.OnCompleted();
                    return;
                }

                // The lock serializes observer calls and guards the count, as continuations of
                // different collectors may run on different threads at once.
                var sync = new object();
                int count = 0;

                foreach (var task in all)
                {
                    task.ContinueWith
                    (c =>
                    {
                        lock (sync)
                        {
                            count++;
                            observer.OnNext(new ProgressRecord(c.Result.DiagnosticName, count, all.Length));

                            if (count == all.Length)
                                observer.OnCompleted();
                        }
                    }, cts.Token);
                }
            }, cts.Token);

            return new Unsubscriber(cts);
        }
    }
}
