/*
 * Runs every diagnostic collector in this assembly at the same time and offers the outcome three
 * ways: a blocking array of results, a progress observable, and a push stream to subscribers. The
 * constructor starts one task that finds collector types by reflection, creates them, calls Invoke
 * on each closed IDiagnosticCollector<T> interface and wraps each returned task in a
 * DiagnosticResult. That array-producing task is the shared state: the result array, the progress
 * observable and every Subscription attach their own continuations to it. Work starts at
 * construction, not at subscription, so subscribers attach to collectors that may already be
 * running or finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic
{
    public class Diagnostics : IObservable<DiagnosticResult>
    {
        /// <summary>
        /// Forwards each collector result to one observer as it completes, then calls OnCompleted;
        /// if the discovery task faults, the observer gets OnError instead. Continuations on tasks
        /// that have already finished still run, so a late subscriber still receives every result.
        /// </summary>
        public class Subscription : IDisposable
        {
            readonly CancellationTokenSource           cts;
            readonly Task<Task[]>                      watchTasks;
            readonly IObserver<DiagnosticResult>       observer;

            /// <summary>
            /// Set once OnError or OnCompleted has been sent, so that Dispose sends OnCompleted
            /// only if neither has gone out.
            /// </summary>
            bool finished;
            
            public Subscription(IObserver<DiagnosticResult> observer, Task<Task<DiagnosticResult>[]> task)
            {
                this.observer = observer;
                cts = new CancellationTokenSource();

                watchTasks = task.ContinueWith
                (t =>
                {
                    if (t.IsFaulted)
                    {
                        observer.OnError(t.Exception);
                        finished = true;
                        return new Task[0];
                    }

                    var result = t.IsCanceled ? new Task<DiagnosticResult>[0] : t.Result;

                    if (result.Length == 0)
                    {
                        observer.OnCompleted();
                        finished = true;
                        return new Task[0];
                    }

                    // The lock serializes observer calls, because continuations of different
                    // collector tasks may run on different pool threads at once, and it also
                    // guards count. With three tasks, count goes 1, 2, 3 and OnCompleted follows
                    // the third OnNext, on whichever thread finishes last. After cancellation,
                    // completions are still counted but nothing is forwarded.
                    var sync = new object();
                    int count = 0;

                    return result.Select
                    (r => r.ContinueWith
                        (c =>
                            {
                                lock (sync)
                                {
                                    count++;
                                    if (!cts.IsCancellationRequested)
                                    {
                                        observer.OnNext(c.Result);

                                        if (count == result.Length)
                                        {
                                            observer.OnCompleted();
                                            finished = true;
                                        }
                                    }
                                }
                            }, cts.Token)).ToArray();
                }, cts.Token);
            }

            public void Dispose()
            {
                // Cancelling first stops pending continuations from running and stops a running
                // one from forwarding. The waits then let in-flight continuations finish before
                // the final OnCompleted below.
                cts.Cancel();

                watchTasks.ContinueWith(_ => { }).Wait();

                if (!watchTasks.IsCanceled && !watchTasks.IsFaulted)
                {
                    Task.WaitAll(watchTasks.Result.Select(w => w.ContinueWith(_ => { })).ToArray());
                }

                cts.Dispose();

                if (!finished)
                {
                    finished = true;
                    observer.OnCompleted();
                }
            }
        }

        readonly Task<Task<DiagnosticResult>[]> tasks;

        readonly Task<DiagnosticResult[]> result;

        readonly IObservable<ProgressRecord> progressObservable;

        Diagnostics(CancellationToken ct)
        {
            CancellationToken proxy = ct;
            tasks = Task.Factory.StartNew
            (() =>
                {
                    #region Find All Collectors
                    // The token is boxed into an argument array once, so reflection can pass it to
                    // every Invoke(CancellationToken) call.
                    Type[] ctTypes = { typeof (CancellationToken) };
                    object[] ctArray = { proxy };

                    Type diagnosticCollector = typeof (IDiagnosticCollector);
                    Type diagnosticCollectorOf = typeof (IDiagnosticCollector<>);

                    // Only exported, concrete types that are not generic definitions and that
                    // implement IDiagnosticCollector qualify. Types without a public parameterless
                    // constructor are silently dropped by the filter below.
                    IEnumerable<Type> allCollectorTypes = typeof (Diagnostics).Assembly.GetExportedTypes()
                        .Where
                        (t =>
                            !t.IsAbstract &&
                            !t.IsGenericTypeDefinition)
                        .Where (diagnosticCollector.IsAssignableFrom);

                    IEnumerable<Tuple<Type, ConstructorInfo>> asCtorInfos = allCollectorTypes.Select
                    (t =>
                        new Tuple<Type, ConstructorInfo>
                            (t, t.GetConstructor
                                (BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance,
                                    null, Type.EmptyTypes, null)))
                        .Where (c => c.Item2 != null);

                    // These queries are lazy: the constructor and Invoke calls happen only when
                    // ToArray runs at the end of this task.
                    IEnumerable<Tuple<Type, IDiagnosticCollector>> instantiated = asCtorInfos.Select
                        (c => new Tuple<Type, IDiagnosticCollector>
                                  (c.Item1, (IDiagnosticCollector) c.Item2.Invoke (null)));

                    // A collector that implements IDiagnosticCollector<T> for two different T
                    // yields two entries and runs twice, once per interface. The T taken from each
                    // interface is passed to FromTask along with the collector's Name.
                    IEnumerable<Tuple<IDiagnosticCollector, Type>> typedInterfaces = instantiated.SelectMany
                    (c =>
                        c.Item1.GetInterfaces()
                        .Where (i => i.IsGenericType && i.GetGenericTypeDefinition() == diagnosticCollectorOf)
                        .Select (i => new Tuple<IDiagnosticCollector, Type> (c.Item2, i)));
                    #endregion
                    
                    IEnumerable<Task<DiagnosticResult>> diagnosticTasks = typedInterfaces.Select
                    (c =>
                        ((Task)c.Item2.GetMethod ("Invoke", ctTypes).Invoke (c.Item1, ctArray))
                        .ContinueWith
                            (t => DiagnosticResult.FromTask
                                      (t, c.Item2.GetGenericArguments()[0], c.Item1.Name)));

                    return diagnosticTasks.ToArray();
                }, ct);

            // ContinueWhenAll waits for every collector task and gathers the results in discovery
            // order, and Unwrap flattens the nested task. If ct is cancelled first, this task is
            // cancelled and reading Result throws AggregateException.
            result = tasks.ContinueWith
                (t => Task.Factory.ContinueWhenAll
                    (t.Result, a => a.Select (c => c.Result).ToArray(), ct), ct).Unwrap();

            progressObservable = new ProgressObservable (tasks);
        }

        public static Diagnostics StartNew(CancellationToken ct)
        {
            return new Diagnostics(ct);
        }

        public IObservable<ProgressRecord> Progress
        {
            get { return progressObservable; }
        }

        public DiagnosticResult[] Result
        {
            get { return result.Result; }
        }

        public IDisposable Subscribe(IObserver<DiagnosticResult> observer)
        {
            return new Subscription (observer, tasks);
        }
    }
}
