/*
 * Reads every saved acquisition job file and job status file from the program data Jobs folder and
 * returns them keyed by GUID. The files are read by a JobReader that lives in a separate
 * application domain. That domain's base directory and configuration file come from the server's
 * bin folder. The domain is created lazily, and each file read runs as a continuation of that
 * creation task. The results are gathered into two dictionaries, and the lease sponsor is closed
 * and the domain unloaded once both sets finish or when setup throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.Remoting.Lifetime;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic.Jobs
{
    public class JobCollector : IDiagnosticCollector<JobInfo>
    {
        public string Name
        {
            get { return "Jobs"; }
        }

        /// <summary>
        /// Unwrap turns the Task&lt;Task&lt;JobInfo&gt;&gt; into a task that completes when the
        /// inner continuation finishes, after all reads and the unload, not just when the folder
        /// scan is done.
        /// </summary>
        public Task<JobInfo> Invoke(CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew
            (
                () =>
                {
                    // Keeps the remote JobReader's lease alive while reads are pending; it is
                    // closed on both the success and the failure path before the domain is
                    // unloaded.
                    ClientSponsor sponsor = new ClientSponsor();
                    // Lazy creates at most one child domain however many files match, and none
                    // when no file matches; IsValueCreated later tells cleanup whether there is a
                    // domain to unload.
                    Lazy<Task<Tuple<JobReader, AppDomain>>> childDomain = new Lazy<Task<Tuple<JobReader, AppDomain>>>(() => Task.Factory.StartNew(() => CreateChild(sponsor), cancellationToken));

                    try
                    {
                        // The 32 captured hex digits are parsed as the job GUID; IgnoreCase means
                        // upper- and lower-case forms of one GUID map to the same key, so the
                        // later-enumerated file overwrites the earlier.
                        Regex statusRegex = new Regex("^jobStatus\\.status([0-9a-f]{32})\\.status$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                        var status = new Dictionary<Guid, Task<Dictionary<Guid, Status>>>();
                        var job = new Dictionary<Guid, Task<Job>>();

                        // Only top-level files are scanned, and the status pattern is tested
                        // first, so a status file is never also taken as a job.
                        foreach (FileInfo file in new DirectoryInfo(Path.Combine(Util.GetProgramDataPath(), "Acquisition\\Jobs")).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                        {
                            Match match = statusRegex.Match(file.Name);

                            if (match.Success)
                            {
                                // Copied into a per-iteration local so each continuation reads its
                                // own file.
                                string path = file.FullName;
                                status[Guid.Parse(match.Groups[1].Value)] = childDomain.Value.ContinueWith(c => c.Result.Item1.ReadStatus(path), cancellationToken);
                            }
                            else if (".job".Equals(file.Extension, StringComparison.OrdinalIgnoreCase))
                            {
                                string path = file.FullName;
                                // Guid.Parse throws FormatException for a .job file whose name is
                                // not a GUID; the catch below then unloads the domain and
                                // rethrows, failing the whole task.
                                job[Guid.Parse(Path.GetFileNameWithoutExtension(file.Name))] = childDomain.Value.ContinueWith(c => c.Result.Item1.ReadJob(path), cancellationToken);
                            }
                        }

                        // ContinueWhenAll rejects an empty task array, so an empty folder gets an
                        // already-empty dictionary instead.
                        Task<Dictionary<Guid, Dictionary<Guid, Status>>> allStatus = (status.Count > 0)
                            ? Task.Factory.ContinueWhenAll(status.Values.ToArray(), r => status.ToDictionary(p => p.Key, p => p.Value.Result))
                            : Task.Factory.StartNew(() => new Dictionary<Guid, Dictionary<Guid, Status>>());

                        Task<Dictionary<Guid, Job>> allJob = (job.Count > 0)
                            ? Task.Factory.ContinueWhenAll(job.Values.ToArray(), r => job.ToDictionary(p => p.Key, p => p.Value.Result))
                            : Task.Factory.StartNew(() => new Dictionary<Guid, Job>());

                        return Task.Factory.ContinueWhenAll
                        (
                            new Task[] { allStatus, allJob },
                            (a) =>
                            {
                                // Cleanup runs before the results are read, so the domain is
                                // unloaded even when a read failed and .Result rethrows that
                                // failure as an AggregateException.
                                sponsor.Close();

                                if (childDomain.IsValueCreated)
                                    AppDomain.Unload(childDomain.Value.Result.Item2);

                                return new JobInfo()
                                {
                                    Status = allStatus.Result,
                                    Jobs = allJob.Result
                                };
                            }
                        );
                    }
                    catch (Exception)
                    {
                        // Reached for failures raised while scanning, such as a missing Jobs
                        // folder or a badly named job file.
                        sponsor.Close();

                        if (childDomain.IsValueCreated)
                            AppDomain.Unload(childDomain.Value.Result.Item2);

                        throw;
                    }
                }, cancellationToken
            ).Unwrap();
        }

        private static Tuple<JobReader, AppDomain> CreateChild(ClientSponsor sponsor)
        {
            // The child resolves assemblies from the server's bin folder and uses the server
            // host's configuration file.
            AppDomainSetup setup = new AppDomainSetup()
            {
                ApplicationBase = Path.Combine(Util.GetUnifiPath(), "Server\\bin"),
                ConfigurationFile = "Talrelor.ServiceHost.exe.config",
            };

            AppDomain domain = AppDomain.CreateDomain
            (
                "JobCollectorChild", typeof(JobReader).Assembly.Evidence, setup
            );

            try
            {
                // Loads this collector's own assembly by its local file path rather than by name,
                // which may not sit under the child's base directory, and returns a proxy to the
                // JobReader created there.
                JobReader inspector = (JobReader)domain.CreateInstanceFromAndUnwrap
                (
                    new Uri(typeof(JobReader).Assembly.EscapedCodeBase).LocalPath,
                    typeof(JobReader).FullName
                );
                // Registering the sponsor stops the proxy's lease from expiring during long reads.
                inspector.RegisterSponsor(sponsor);
                return Tuple.Create(inspector, domain);
            }
            catch (Exception)
            {
                // Unloads the domain if creating the reader fails, so no domain is left loaded
                // without a returned handle.
                AppDomain.Unload(domain);
                throw;
            }
        }
    }
}
