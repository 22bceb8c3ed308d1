/*
 * Gathers data for every raw-data directory whose name is a 32-digit hexadecimal GUID, keyed by
 * that GUID: the command rows of its .datatransfer database, the content and stream rows of its
 * .recovery database, and the size and times of its .stream files. Each directory gets three
 * parallel tasks joined into a DataInfo, and all directory tasks are then joined into one
 * dictionary, so any failing read faults the whole collection. Both databases are opened read-only
 * through a System.Data.SQLite connection created by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic.DataFiles
{
    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "command")]
    public class Command
    {
        [DataMember(Name = "number")]
        public int Number { get; set; }

        /// <summary>
        /// Holds the whole contents blob of one Commands row; DataContractSerializer writes a byte
        /// array as base64 text.
        /// </summary>
        [DataMember(Name = "contents")]
        public byte[] Contents { get; set; }
    }

    /// <summary>
    /// Lists hold table rows in the order the reader returns them, one DataInfo per directory.
    /// </summary>
    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "info")]
    public class DataInfo
    {
        [DataMember(Name = "datatransfer")]
        public List<Command> Datatransfer { get; set; }

        [DataMember(Name = "recovery")]
        public Recovery Recovery { get; set; }

        [DataMember(Name = "stream")]
        public List<StreamInfo> Stream { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "stream")]
    public class StreamInfo
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }
    
        [DataMember(Name = "creation")]
        public DateTime CreationTime { get; set; }

        [DataMember(Name = "modification")]
        public DateTime LastWriteTime { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "recovery")]
    public class Recovery
    {
        [DataMember(Name = "content")]
        public List<RecoveryContentItem> Content { get; set; }

        [DataMember(Name = "stream")]
        public List<RecoveryStreamItem> Stream { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "content")]
    public class RecoveryContentItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "injection-data")]
        public Guid? InjectionDataId { get; set; }

        [DataMember(Name = "tasklist")]
        public Guid? TasklistId { get; set; }

        [DataMember(Name = "item")]
        public byte[] ContentItemInstance { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/data", Name = "stream")]
    public class RecoveryStreamItem
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
    
        [DataMember(Name = "stream")]
        public Guid? StreamId { get; set; }

        /// <summary>
        /// Filled from the InjectionData_id column of RecoveryStream, so it is null whenever that
        /// column is null.
        /// </summary>
        [DataMember(Name = "data")]
        public int? StreamData { get; set; }
    }

    public class DataCollector : IDiagnosticCollector<Dictionary<Guid, DataInfo>>
    {
        public Task<Dictionary<Guid, DataInfo>> Invoke(CancellationToken cancellationToken)
        {
            return
                Task.Factory.StartNew(
                    () =>
                    {
                        // Matches names such as 0123456789abcdef0123456789abcdef in either case;
                        // that is the 32-digit form Guid.Parse accepts, so the key conversion
                        // below does not fail for a matched directory.
                        var dirRegex = new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

                        // A missing RawDataFiles directory makes enumeration throw and faults the
                        // task; ToDictionary runs the value selector eagerly, so every directory's
                        // three reads start while the dictionary is being built.
                        var tasks = new DirectoryInfo(Path.Combine(Util.GetProgramDataPath(), @"Acquisition\RawDataFiles"))
                            .EnumerateDirectories("*", SearchOption.TopDirectoryOnly)
                            .Where(d => dirRegex.IsMatch(d.Name))
                            .ToDictionary(d => Guid.Parse(d.Name), d =>
                            {
                                // A cancellation thrown here happens inside the outer task, which
                                // was started with the same token, so the returned task ends
                                // canceled rather than faulted.
                                cancellationToken.ThrowIfCancellationRequested();

                                // Both database files sit inside their directory and are named
                                // after it, so a directory abc holds abc.datatransfer and
                                // abc.recovery.
                                var datatransferPath = Path.Combine(d.FullName, d.Name) + ".datatransfer";
                                var recoveryPath = Path.Combine(d.FullName, d.Name) + ".recovery";

                                var datatransfer = Task.Factory.StartNew(() => ReadDatatransfer(datatransferPath, cancellationToken), cancellationToken);
                                var recovery = Task.Factory.StartNew(() => ReadRecovery(recoveryPath, cancellationToken), cancellationToken);
                                var stream = Task.Factory.StartNew(() => ReadStreams(d, cancellationToken), cancellationToken);

                                // The continuation reads each Result; if any of the three tasks
                                // faulted or was canceled, that read throws and this DataInfo task
                                // faults.
                                return Task.Factory.ContinueWhenAll(new Task[] { datatransfer, recovery, stream }, t => new DataInfo { Datatransfer = datatransfer.Result, Recovery = recovery.Result, Stream = stream.Result });
                            });

                        // The outer StartNew returns a task whose result is this joining task, and
                        // Unwrap flattens the two into the single task the caller awaits, which
                        // completes only after every directory's DataInfo task has finished.
                        // ContinueWhenAll rejects an empty task array, so a folder without data
                        // directories gets an already-empty dictionary instead.
                        return (tasks.Count > 0)
                            ? Task.Factory.ContinueWhenAll(tasks.Values.ToArray(), t => tasks.ToDictionary(p => p.Key, p => p.Value.Result))
                            : Task.Factory.StartNew(() => new Dictionary<Guid, DataInfo>());
                    }, cancellationToken).Unwrap();
        }

        /// <summary>
        /// Lists only top-level .stream files; each file name without its extension must parse as a
        /// GUID, otherwise Guid.Parse throws and the directory's task faults.
        /// </summary>
        static List<StreamInfo> ReadStreams(DirectoryInfo d, CancellationToken cancellationToken)
        {
            var streams = new List<StreamInfo>();

            foreach (var f in d.EnumerateFiles("*.stream", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // CreationTime and LastWriteTime are local times, as FileInfo reports them.
                streams.Add(new StreamInfo
                {
                    Id = Guid.Parse(Path.GetFileNameWithoutExtension(f.Name)),
                    Size = f.Length,
                    CreationTime = f.CreationTime,
                    LastWriteTime = f.LastWriteTime
                });
            }

            return streams;
        }

        /// <summary>
        /// Reads both recovery tables in turn on one connection; each reader is disposed before the
        /// next command runs, and the connection is disposed on every path, including a
        /// cancellation thrown mid-read.
        /// </summary>
        static Recovery ReadRecovery(string recoveryPath, CancellationToken cancellationToken)
        {
            using (var connection = OpenDatabase(recoveryPath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var content = new List<RecoveryContentItem>();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Id, InjectionDataId, TasklistId, ContentItemInstance FROM RecoveryContentItem";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // GetBytes with a null buffer returns the field length, for example
                            // 2048, which sizes the array; the second call then copies all 2048
                            // bytes starting at offset 0.
                            var contentItemLength = (int)reader.GetBytes(3, 0, null, 0, 0);
                            var contentItem = new byte[contentItemLength];
                            reader.GetBytes(3, 0, contentItem, 0, contentItemLength);

                            // Nullable GUID columns become null rather than throwing on DBNull;
                            // the Id column is read without a null check.
                            content.Add(new RecoveryContentItem
                            {
                                Id = reader.GetInt32(0),
                                InjectionDataId = !reader.IsDBNull(1) ? reader.GetGuid(1) : (Guid?)null,
                                TasklistId = !reader.IsDBNull(2) ? reader.GetGuid(2) : (Guid?)null,
                                ContentItemInstance = contentItem
                            });
                        }
                    }
                }

                var stream = new List<RecoveryStreamItem>();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Id, StreamId, InjectionData_id FROM RecoveryStream";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            stream.Add(new RecoveryStreamItem
                            {
                                Id = reader.GetInt32(0),
                                StreamId = !reader.IsDBNull(1) ? (Guid?)reader.GetGuid(1) : null,
                                StreamData = !reader.IsDBNull(2) ? (int?)reader.GetInt32(2) : null
                            });
                        }
                    }
                }

                return new Recovery
                {
                    Content = content,
                    Stream = stream
                };
            }
        }

        /// <summary>
        /// Reads every row of the Commands table into Command objects, checking cancellation after
        /// opening and before each row.
        /// </summary>
        static List<Command> ReadDatatransfer(string datatransferPath, CancellationToken cancellationToken)
        {
            using (var connection = OpenDatabase(datatransferPath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var commands = new List<Command>();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT number, contents FROM Commands";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // Same two-step blob read as in ReadRecovery: the first call yields
                            // the length, the second copies the bytes.
                            var contentsLength = (int)reader.GetBytes(1, 0, null, 0, 0);
                            var contents = new byte[contentsLength];
                            reader.GetBytes(1, 0, contents, 0, contentsLength);

                            commands.Add(new Command
                            {
                                Number = reader.GetInt32(0),
                                Contents = contents
                            });
                        }
                    }
                }

                return commands;
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose. The provider
        /// assembly's identity is read from the file under Util.GetUnifiPath() and loaded through
        /// Assembly.Load, and SQLiteConnection is built through its parameterless constructor, so
        /// the project needs no compile-time reference to the provider.
        /// </summary>
        static DbConnection OpenDatabase(string path)
        {
            var assembly = Assembly.Load(AssemblyName.GetAssemblyName(Path.Combine(Util.GetUnifiPath(), @"Server\Bin\System.Data.SQLite.dll")));
            var type = assembly.GetType("System.Data.SQLite.SQLiteConnection");
            var ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
                throw new Exception("Unable to find sqlite constructor");

            var connection = (DbConnection)ctor.Invoke(null);
            // Pooling=False lets Dispose release the file; FailIfMissing=True makes Open throw on
            // a missing file instead of creating an empty database; Read Only=True opens the
            // database without write access.
            connection.ConnectionString = string.Format(@"Data Source={0};Version=3;Pooling=False;FailIfMissing=True;Read Only=True;Enlist=N;", path);
            connection.Open();

            return connection;
        }

        public string Name
        {
            get { return "Data"; }
        }
    }
}
