/*
 * Stand-in for Oracle's SQL*Plus (sqlplus.exe), as the project starts it from <home>\bin\sqlplus.exe:
 *   sqlplus -V                                                  prints the release
 *   sqlplus -L -S <user>/<password>[@<service>] [as sysdba|sysasm] @<script.sql>
 * It runs the SQL*Plus commands and the statements of the project's scripts that the jobs send
 * (007 SqlPlusUtils headers, 003 DatabaseUtils, 004 DiskUsageUtils, OSMUtils, DepMonitor), answering
 * from the description of the database kept in the home and from the data files on disk, in
 * SQL*Plus's layout (headings, underline, colsep, column formats, pages, feedback) with CRLF line
 * ends. OS authentication: "/ as sysdba" and any password "as sysdba" (or sysasm) are accepted;
 * other logins must match a "user" line. A command or statement it does not know prints an
 * Oracle-style error (SP2-/ORA-) and ends the run with exit code 1; a known statement that fails
 * (instance down or not open, missing data file) prints its ORA- error and, under WHENEVER
 * SQLERROR EXIT, exits with that code.
 *
 * The database description: <home>\database\standin.txt (the home is this exe's folder's parent),
 * one record a line, words separated by blanks, '#' starts a comment, '-' stands for no value.
 *   version 12.2.0.1.0                     release printed by -V
 *   sid UNIFI                              instance name
 *   status OPEN                            OPEN, MOUNTED (fixed v$ views only) or DOWN (idle instance)
 *   drive C: oradata/C                     where a database path's drive, or an ASM disk group
 *   drive +DATA asm/DATA                     (+NAME), lies here: a folder, relative to the home
 *   asm DATA 409600 NORMAL                 ASM disk group: name, total MB, redundancy (EXTERN,
 *                                            NORMAL, HIGH); free MB from the files in the group
 *   datafile WATDATA C:\ORADATA\UNIFI\WATDATA01.DBF 34359721984 1048576
 *                                          tablespace, path, max bytes, free bytes; the file's
 *                                            bytes are its size on disk; ids count from 1
 *   tempfile TEMP C:\ORADATA\UNIFI\TEMP01.DBF 34359721984   tablespace, path, max bytes
 *   segment EVEREST CON_ITEM_2_T2 TABLE - P1 WATDATA 4194304 1048576
 *                                          owner, name, type, subtype, partition, tablespace,
 *                                            bytes, used bytes
 *   stream S1 1048576 2 1                  a stored stream (everest.con_streaminfo): storage id,
 *                                            size, con_itemstream rows referring to it with the
 *                                            binary data in the database (online) and not (offline)
 *   user TALRELORUNIFI1 secret             an account and its password, for logins not as sysdba
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlPlus
{
    /// <summary>
    /// sqlplus.exe: argument handling, login, and the script run.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            // Started as <home>\bin\sqlplus.exe, Mono may give the path with that backslash kept.
            var home = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar)));
            Database db;
            try
            {
                db = Database.Load(Path.Combine(home, "database", "standin.txt"));
            }
            catch (Exception ex)
            {
                output.WriteLine("ERROR:");
                output.WriteLine("ORA-12560: TNS:protocol adapter error ({0})", ex.Message);
                return 1;
            }
            if (args.Length == 1 && args[0].Equals("-V", StringComparison.OrdinalIgnoreCase))
            {
                output.WriteLine();
                output.WriteLine("SQL*Plus: Release {0} Production", db.Version);
                output.WriteLine();
                return 0;
            }

            var words = args.Where(a => !a.StartsWith("-")).ToList();
            var script = words.FirstOrDefault(w => w.StartsWith("@"));
            if (words.Count == 0 || script == null)
            {
                output.WriteLine("SP2-0306: Invalid option.");
                return 1;
            }
            string login = words[0], principal = null;
            int asIndex = words.FindIndex(w => w.Equals("as", StringComparison.OrdinalIgnoreCase));
            if (asIndex > 0 && asIndex + 1 < words.Count)
                principal = words[asIndex + 1].ToLowerInvariant();
            if (!db.LogOn(login, principal))
            {
                output.WriteLine("ERROR:");
                output.WriteLine("ORA-01017: invalid username/password; logon denied");
                output.WriteLine();
                output.WriteLine();
                output.WriteLine("SP2-0751: Unable to connect to Oracle.  Exiting SQL*Plus");
                return 1;
            }

            string file = script.Substring(1).Trim('"');
            if (!File.Exists(file))
            {
                output.WriteLine("SP2-0310: unable to open file \"{0}\"", file);
                return 1;
            }
            return new Session(db, output).Run(File.ReadAllLines(file));
        }
    }

    /// <summary>An error SQL*Plus or Oracle reports: its code and text.</summary>
    class OracleError : Exception
    {
        public readonly int Code;
        public readonly bool Fatal;
        public OracleError(int code, string message, bool fatal = false) : base(message) { Code = code; Fatal = fatal; }
    }

    /// <summary>One data or temp file of the description, its bytes read from the file on disk.</summary>
    class DataFile
    {
        public string Tablespace, Name;
        public int Id;
        public long Bytes, MaxBytes, Free;
        public bool Temp;
    }

    /// <summary>One segment of the description (dba_segments).</summary>
    class Segment
    {
        public string Owner, Name, Type, SubType, Partition, Tablespace;
        public long Bytes, Used;
    }

    /// <summary>One stored stream: its storage id, size and the rows that refer to it.</summary>
    class StoredStream
    {
        public string StorageId;
        public long Size;
        public int Online, Offline;
    }

    /// <summary>One ASM disk group: name, total MB, redundancy.</summary>
    class DiskGroup
    {
        public string Name, Type;
        public long TotalMb;
    }

    /// <summary>
    /// The database description (format at the top of this file) and the tables answered from it.
    /// </summary>
    class Database
    {
        public string Version = "", Sid = "UNIFI", Status = "OPEN";
        string home;
        readonly Dictionary<string, string> drives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<DiskGroup> DiskGroups = new List<DiskGroup>();
        readonly List<string[]> files = new List<string[]>();
        public readonly List<Segment> Segments = new List<Segment>();
        public readonly List<StoredStream> Streams = new List<StoredStream>();

        public static Database Load(string path)
        {
            var db = new Database { home = Path.GetDirectoryName(Path.GetDirectoryName(path)) };
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Split('#')[0];
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => x == "-" ? null : x).ToArray();
                if (w.Length == 0)
                    continue;
                switch (w[0].ToLowerInvariant())
                {
                    case "version": db.Version = w[1]; break;
                    case "sid": db.Sid = w[1]; break;
                    case "status": db.Status = w[1].ToUpperInvariant(); break;
                    case "drive": db.drives[w[1]] = Path.Combine(db.home, w[2]); break;
                    case "user": db.users[w[1]] = w[2]; break;
                    case "asm": db.DiskGroups.Add(new DiskGroup { Name = w[1], TotalMb = long.Parse(w[2]), Type = w[3] }); break;
                    case "datafile":
                    case "tempfile": db.files.Add(w); break;
                    case "segment":
                        db.Segments.Add(new Segment { Owner = w[1], Name = w[2], Type = w[3], SubType = w[4], Partition = w[5], Tablespace = w[6], Bytes = long.Parse(w[7]), Used = long.Parse(w[8]) });
                        break;
                    case "stream":
                        db.Streams.Add(new StoredStream { StorageId = w[1], Size = long.Parse(w[2]), Online = int.Parse(w[3]), Offline = int.Parse(w[4]) });
                        break;
                    default: throw new InvalidDataException("unknown description line: " + raw);
                }
            }
            return db;
        }

        /// <summary>
        /// OS authentication for sysdba/sysasm (any user and password); otherwise the user must be
        /// listed with that password, and a service name must be the instance's.
        /// </summary>
        public bool LogOn(string login, string principal)
        {
            if (principal == "sysdba" || principal == "sysasm" || principal == "sysoper")
                return true;
            var m = Regex.Match(login, "^([^/@]*)/([^@]*)(@(.*))?$");
            string password;
            return m.Success && users.TryGetValue(m.Groups[1].Value, out password) && password == m.Groups[2].Value
                   && (!m.Groups[3].Success || m.Groups[4].Value.Equals(Sid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Fixed views (v$) need a started instance; dictionary views an open database.</summary>
        public void Require(bool open)
        {
            if (Status == "DOWN")
                throw new OracleError(1034, "ORA-01034: ORACLE not available");
            if (open && Status != "OPEN")
                throw new OracleError(1219, "ORA-01219: database or pluggable database not open: queries allowed on fixed tables or views only");
        }

        /// <summary>The file a database path names here: its drive (or +GROUP) replaced by the drive's folder.</summary>
        public string LocalPath(string name)
        {
            var drive = drives.Keys.Where(d => name.StartsWith(d, StringComparison.OrdinalIgnoreCase)).OrderByDescending(d => d.Length).FirstOrDefault();
            if (drive == null)
                return null;
            return drives[drive] + name.Substring(drive.Length).Replace('\\', '/');
        }

        /// <summary>dba_data_files and dba_temp_files, each numbered from 1, bytes from the files on disk.</summary>
        public List<DataFile> Files()
        {
            var result = new List<DataFile>();
            int data = 0, temp = 0;
            foreach (var w in files)
            {
                var f = new DataFile { Temp = w[0].ToLowerInvariant() == "tempfile", Tablespace = w[1], Name = w[2], MaxBytes = long.Parse(w[3]) };
                f.Id = f.Temp ? ++temp : ++data;
                var local = LocalPath(f.Name);
                if (local == null || !File.Exists(local))
                    throw new OracleError(1157, string.Format("ORA-01157: cannot identify/lock data file {0} - see DBWR trace file\r\nORA-01110: data file {0}: '{1}'", f.Id, f.Name));
                f.Bytes = new FileInfo(local).Length;
                f.Free = f.Temp ? 0 : Math.Min(f.Bytes, w.Length > 4 ? long.Parse(w[4]) : 0);
                result.Add(f);
            }
            return result;
        }

        /// <summary>
        /// v$asm_diskgroup: free MB is the total less what the group's files take with their
        /// mirror copies; usable MB is the free MB over the copies.
        /// </summary>
        public IEnumerable<object[]> AsmRows()
        {
            var all = DiskGroups.Count == 0 ? new List<DataFile>() : Files();
            foreach (var g in DiskGroups.OrderBy(g => g.Name, StringComparer.Ordinal))
            {
                int copies = g.Type.Equals("HIGH", StringComparison.OrdinalIgnoreCase) ? 3 : g.Type.Equals("NORMAL", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                long used = all.Where(f => f.Name.StartsWith("+" + g.Name, StringComparison.OrdinalIgnoreCase)).Sum(f => f.Bytes) * copies;
                long free = g.TotalMb - (used + (1 << 20) - 1) / (1 << 20);
                yield return new object[] { g.Name, (decimal)g.TotalMb, (decimal)free, (decimal)(free / copies), g.Type };
            }
        }
    }

    /// <summary>A result column: heading, whether it is a number, and its width in the database.</summary>
    class Column
    {
        public string Name;
        public bool Number;
        public int Width;
        public Column(string name, bool number, int width = 0) { Name = name; Number = number; Width = width; }
    }

    /// <summary>
    /// A SQL*Plus session over one script: its settings, the commands, the statements it knows, and
    /// the layout of their results.
    /// </summary>
    class Session
    {
        readonly Database db;
        readonly TextWriter output;
        int feedback = 6, pageSize = 14, numWidth = 10;
        bool heading = true, serverOutput, sqlBlankLines;
        string colSep = " ", numFormat = "";
        int? sqlErrorExit;
        string last = "";
        bool sqlErrorExitCode;
        readonly Dictionary<string, string> formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Session(Database db, TextWriter output)
        {
            this.db = db;
            this.output = output;
        }

        static readonly string[] SqlWords = { "select", "with", "insert", "update", "delete", "merge", "alter", "create", "drop", "grant", "revoke", "purge", "truncate", "commit", "rollback" };

        /// <summary>Runs the script's lines; gives the exit code.</summary>
        public int Run(string[] lines)
        {
            var buffer = new StringBuilder();
            bool plsql = false;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                var trimmed = line.Trim();
                try
                {
                    if (buffer.Length == 0)
                    {
                        if (trimmed.Length == 0 || trimmed.StartsWith("--"))
                            continue;
                        var first = Regex.Match(trimmed, @"^[A-Za-z$_]+").Value.ToLowerInvariant();
                        if (first == "declare" || first == "begin")
                            plsql = true;
                        else if (!SqlWords.Contains(first))
                        {
                            int? exit = Command(trimmed.TrimEnd(';').Trim());
                            if (exit.HasValue)
                                return exit.Value;
                            continue;
                        }
                    }
                    if (trimmed == "/")
                    {
                        last = buffer.ToString().TrimEnd();
                        Execute(last, plsql);
                    }
                    else if (trimmed.Length == 0 && !plsql && !sqlBlankLines)
                    {
                        // a blank line ends the statement without running it
                    }
                    else
                    {
                        buffer.AppendLine(line);
                        if (plsql || !trimmed.EndsWith(";"))
                            continue;
                        last = buffer.ToString().TrimEnd().TrimEnd(';');
                        Execute(last, false);
                    }
                    buffer.Clear();
                    plsql = false;
                }
                catch (OracleError error)
                {
                    buffer.Clear();
                    plsql = false;
                    if (error.Code != 0)
                        output.WriteLine("ERROR at line 1:");
                    output.WriteLine(error.Message);
                    output.WriteLine();
                    if (error.Fatal)
                        return 1;
                    if (sqlErrorExit.HasValue)
                        return sqlErrorExitCode ? error.Code : sqlErrorExit.Value;
                }
            }
            return 0;
        }

        /// <summary>A SQL*Plus command; gives the exit code when it ends the run.</summary>
        int? Command(string text)
        {
            var w = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
            {
                // ";" alone lists the buffer, the last line marked with '*'
                if (last.Length == 0)
                    output.WriteLine("SP2-0223: No lines in SQL buffer.");
                var buffered = last.Length == 0 ? new string[0] : last.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                for (int i = 0; i < buffered.Length; i++)
                    output.WriteLine("{0,3}{1} {2}", i + 1, i == buffered.Length - 1 ? "*" : " ", buffered[i]);
                return null;
            }
            var name = w[0].ToLowerInvariant();
            if (name == "exit" || name == "quit")
            {
                int code;
                return w.Length > 1 && int.TryParse(w[1], out code) ? code : w.Length > 1 && w[1].ToLowerInvariant() == "failure" ? 1 : 0;
            }
            if (name == "set")
            {
                for (int i = 1; i < w.Length; i += 2)
                    Set(w[i].ToLowerInvariant(), i + 1 < w.Length ? w[i + 1] : "", w, ref i);
                return null;
            }
            if ((name == "column" || name == "col") && w.Length == 4 && w[2].ToLowerInvariant().StartsWith("for"))
            {
                formats[w[1]] = w[3];
                return null;
            }
            if (name == "clear" && w.Length == 2 && w[1].ToLowerInvariant().StartsWith("col"))
            {
                formats.Clear();
                return null;
            }
            if (name == "whenever" && w.Length >= 3 && w[2].ToLowerInvariant() == "exit")
            {
                if (w[1].ToLowerInvariant() == "sqlerror")
                {
                    sqlErrorExitCode = w.Length > 3 && w[3].ToLowerInvariant() == "sql.sqlcode";
                    int code;
                    sqlErrorExit = w.Length > 3 && int.TryParse(w[3], out code) ? code : 1;
                }
                return null;
            }
            throw new OracleError(0, string.Format("SP2-0734: unknown command beginning \"{0}...\" - rest of line ignored.", text.Length > 10 ? text.Substring(0, 10) : text), true);
        }

        /// <summary>One SET option and its value.</summary>
        void Set(string option, string value, string[] words, ref int i)
        {
            var v = value.ToLowerInvariant();
            int n;
            Func<int, int> number = d => v == "on" ? d : v == "off" ? 0 : int.Parse(v);
            if ("feedback".StartsWith(option) && option.Length >= 4)
                feedback = number(1);
            else if ("heading".StartsWith(option) && option.Length >= 3)
                heading = v == "on";
            else if ("pagesize".StartsWith(option) && option.Length >= 5)
                pageSize = int.Parse(v);
            else if ("linesize".StartsWith(option) && option.Length >= 3)
                int.Parse(v); // rows here are kept within the scripts' line sizes
            else if (option == "colsep")
                colSep = value;
            else if (option == "numf" || option == "numformat")
                numFormat = value;
            else if ("numwidth".StartsWith(option) && option.Length >= 3 && int.TryParse(v, out n))
                numWidth = n;
            else if (option.StartsWith("serverout"))
            {
                serverOutput = v == "on";
                while (i + 2 < words.Length && (words[i + 2].ToLowerInvariant() == "size" || words[i + 2].ToLowerInvariant() == "format"))
                    i += 2;
            }
            else if (option.StartsWith("sqlbl"))
                sqlBlankLines = v == "on";
            else if (new[] { "verify", "ver", "trimspool", "trims", "trimout", "trim", "long", "showmode", "echo", "termout", "term" }.Contains(option))
            {
                // no effect on what the scripts print here
            }
            else
                throw new OracleError(0, string.Format("SP2-0735: unknown SET option beginning \"{0}\"", option), true);
        }

        /// <summary>
        /// The statement text in one line, lower case outside quotes: blanks collapsed, none around
        /// commas, '=' and '|', before or after '(' or before ')'.
        /// </summary>
        static string Normalize(string sql)
        {
            var parts = sql.Split('\'');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(parts[i], @"\s+", " "), @"\s*([,=|;])\s*", "$1"), @"\s*\(\s*", "("), @"\s*\)", ")")
                    .ToLowerInvariant();
            return string.Join("'", parts).Trim();
        }

        // The project's statements that are matched whole (after Normalize).
        static readonly string AllDatafiles = Normalize(@"SELECT TS.tablespace_name, F.file_name, f.file_id, f.bytes, f.maxbytes, f.user_bytes
            from dba_tablespaces ts, (SELECT FILE_NAME, FILE_ID, TABLESPACE_NAME, BYTES, MAXBYTES, USER_BYTES from dba_data_files
            UNION ALL SELECT FILE_NAME, FILE_ID, TABLESPACE_NAME, BYTES, MAXBYTES, USER_BYTES from dba_temp_files) F
            where F.tablespace_name = ts.tablespace_name order by TS.tablespace_name, F.file_name");
        static readonly string FreeSpace = Normalize("SELECT TABLESPACE_NAME, FILE_ID, SUM (BYTES) FREE_SPACE_BYTES FROM DBA_FREE_SPACE GROUP BY FILE_ID, TABLESPACE_NAME ORDER BY TABLESPACE_NAME, FILE_ID");
        static readonly string AsmGroups = Normalize("SELECT NAME, TOTAL_MB, FREE_MB, USABLE_FILE_MB, TYPE FROM v$ASM_DISKGROUP ORDER BY NAME");
        static readonly string StreamRefs = Normalize(@"select streamrefcount, count(*) as number_of_streams, sum(Is_Online) as NumberOnlineRefs,
            sum(Is_Offline) as NumberOfflineRefs, sum(streamsize) as summmedOnlineStreamSize
            from (select a.storageid, a.streamrefcount, b.streamsize,
                  (select count(*) from everest.con_itemstream c where isbinarydataindb=0 and c.storageid=a.storageid) as Is_Offline,
                  (select count(*) from everest.con_itemstream c where isbinarydataindb=1 and c.storageid=a.storageid) as Is_Online
                  from (select storageid, count(*) as streamrefcount from everest.con_itemstream group by storageid) a, everest.con_streaminfo b
                  where a.storageid = b.storageid)
            group by streamrefcount order by streamrefcount");
        static readonly string SegmentCursor = Normalize("select owner, segment_name, segment_type, segment_subtype, partition_name, tablespace_name, bytes from dba_segments where owner ='");

        /// <summary>Runs one statement this stand-in knows and prints its result.</summary>
        void Execute(string sql, bool plsql)
        {
            var s = Normalize(sql);
            Match m;
            if (plsql)
            {
                int at = s.IndexOf(SegmentCursor, StringComparison.Ordinal);
                if (at < 0 || !s.Contains("dbms_output.put_line('Output Start:')") || !s.Contains("dbms_space.space_usage("))
                    throw new OracleError(0, "ERROR at line 1:\r\nORA-06550: line 1, column 1:\r\nPLS-00201: identifier must be declared", true);
                SegmentUsage(s.Substring(at + SegmentCursor.Length).Split('\'')[0]);
                return;
            }
            if ((m = Regex.Match(s, @"^select (count\((1|\*)\)) from (sys\.)?v\$asm_diskgroup$")).Success)
            {
                db.Require(false);
                Print(new[] { new Column(m.Groups[1].Value.ToUpperInvariant(), true) }, new List<object[]> { new object[] { (decimal)db.DiskGroups.Count } });
            }
            else if (s == AsmGroups)
            {
                db.Require(false);
                Print(new[] { new Column("NAME", false, 30), new Column("TOTAL_MB", true), new Column("FREE_MB", true), new Column("USABLE_FILE_MB", true), new Column("TYPE", false, 6) },
                      db.AsmRows().ToList());
            }
            else if (s == AllDatafiles)
            {
                db.Require(true);
                var rows = db.Files().OrderBy(f => f.Tablespace, StringComparer.Ordinal).ThenBy(f => f.Name, StringComparer.Ordinal)
                    .Select(f => new object[] { f.Tablespace, f.Name, (decimal)f.Id, (decimal)f.Bytes, (decimal)f.MaxBytes, (decimal)Math.Max(0, f.Bytes - (1 << 20)) }).ToList();
                Print(new[] { new Column("TABLESPACE_NAME", false, 30), new Column("FILE_NAME", false, 513), new Column("FILE_ID", true), new Column("BYTES", true), new Column("MAXBYTES", true), new Column("USER_BYTES", true) }, rows);
            }
            else if (s == FreeSpace)
            {
                db.Require(true);
                var rows = db.Files().Where(f => !f.Temp && f.Free > 0).OrderBy(f => f.Tablespace, StringComparer.Ordinal).ThenBy(f => f.Id)
                    .Select(f => new object[] { f.Tablespace, (decimal)f.Id, (decimal)f.Free }).ToList();
                Print(new[] { new Column("TABLESPACE_NAME", false, 30), new Column("FILE_ID", true), new Column("FREE_SPACE_BYTES", true) }, rows);
            }
            else if ((m = Regex.Match(s, @"^select distinct\((substr\(file_name,(\d+),(\d+)\))\) from (sys\.)?dba_data_files where tablespace_name like '([^']*)'$")).Success)
            {
                db.Require(true);
                int start = Math.Max(1, int.Parse(m.Groups[2].Value)) - 1, length = int.Parse(m.Groups[3].Value);
                var like = new Regex("^" + Regex.Escape(m.Groups[5].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);
                var rows = db.Files().Where(f => !f.Temp && like.IsMatch(f.Tablespace)).Select(f => f.Name.Length > start ? f.Name.Substring(start, Math.Min(length, f.Name.Length - start)) : null)
                    .Distinct().OrderBy(x => x, StringComparer.Ordinal).Select(x => new object[] { x }).ToList();
                Print(new[] { new Column("(" + m.Groups[1].Value.ToUpperInvariant() + ")", false, length) }, rows);
            }
            else if ((m = Regex.Match(s, @"^select nvl\(sum\(bytes\)/1024/1024,0\) total_size from dba_segments where owner in\(('[^']*'(,'[^']*')*)\)( and tablespace_name='([^']*)')?$")).Success)
            {
                db.Require(true);
                var owners = m.Groups[1].Value.Split(',').Select(o => o.Trim('\'')).ToList();
                var bytes = db.Segments.Where(x => owners.Contains(x.Owner) && (!m.Groups[3].Success || x.Tablespace == m.Groups[4].Value)).Sum(x => (decimal)x.Bytes);
                Print(new[] { new Column("TOTAL_SIZE", true) }, new List<object[]> { new object[] { bytes / 1024 / 1024 } });
            }
            else if (s == StreamRefs)
            {
                db.Require(true);
                var rows = db.Streams.GroupBy(x => x.Online + x.Offline).Where(g => g.Key > 0).OrderBy(g => g.Key)
                    .Select(g => new object[] { (decimal)g.Key, (decimal)g.Count(), (decimal)g.Sum(x => x.Online), (decimal)g.Sum(x => x.Offline), (decimal)g.Sum(x => x.Size) }).ToList();
                Print(new[] { new Column("STREAMREFCOUNT", true), new Column("NUMBER_OF_STREAMS", true), new Column("NUMBERONLINEREFS", true), new Column("NUMBEROFFLINEREFS", true), new Column("SUMMMEDONLINESTREAMSIZE", true) }, rows);
            }
            else
                throw new OracleError(900, "ORA-00900: invalid SQL statement", true);
        }

        /// <summary>
        /// The project's segment block: per segment of the owner, by name, its used bytes
        /// (SECUREFILE: used bytes; else full blocks' bytes, LOBSEGMENT/LOBINDEX given as LOB/INDEX)
        /// and the segment's bytes less them, put to DBMS_OUTPUT, which shows only with serveroutput on.
        /// </summary>
        void SegmentUsage(string owner)
        {
            db.Require(true);
            var lines = new List<string> { "Output Start:" };
            foreach (var x in db.Segments.Where(x => x.Owner == owner).OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var type = x.SubType == "SECUREFILE" ? x.Type : x.Type == "LOBSEGMENT" ? "LOB" : x.Type == "LOBINDEX" ? "INDEX" : x.Type;
                lines.Add(string.Format("SegmentName: {0}; Type: {1}; partition name: {2}; Owner: {3}; TableSpace: {4};UsedBytes: {5}; FreeBytes: {6}",
                    x.Name, type, x.Partition, x.Owner, x.Tablespace, x.Used, x.Bytes - x.Used));
            }
            lines.Add("Output End.");
            if (serverOutput)
                foreach (var line in lines)
                    output.WriteLine(line);
            if (feedback > 0)
            {
                output.WriteLine();
                output.WriteLine("PL/SQL procedure successfully completed.");
                output.WriteLine();
            }
        }

        /// <summary>A number in a column FORMAT (9, 0, comma, period), or null when it does not apply.</summary>
        static string Format(decimal value, string format)
        {
            int point = format.IndexOf('.');
            int decimals = point < 0 ? 0 : format.Length - point - 1;
            var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            var text = rounded.ToString((format.Contains(",") ? "#,0" : "0") + (decimals > 0 ? "." + new string('0', decimals) : ""), CultureInfo.InvariantCulture);
            int digits = format.Count(c => c == '9' || c == '0');
            if (text.TrimStart('-').Count(char.IsDigit) > digits)
                return new string('#', format.Length + 1);
            return text;
        }

        /// <summary>A number without a format: up to numwidth characters, rounded to fit.</summary>
        string Plain(decimal value, int width)
        {
            var text = value.ToString(CultureInfo.InvariantCulture);
            if (text.Contains("."))
                text = text.TrimEnd('0').TrimEnd('.');
            if (text.Length > width && text.Contains("."))
            {
                int whole = text.IndexOf('.');
                text = whole + 1 >= width ? Math.Round(value).ToString(CultureInfo.InvariantCulture)
                                          : Math.Round(value, width - whole - 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            }
            return text.Length > width ? value.ToString("0.0E+00", CultureInfo.InvariantCulture) : text;
        }

        /// <summary>
        /// Prints rows in SQL*Plus's layout: per page a blank line, the headings (numbers right,
        /// text left, text headings cut to the column) and the underline, the rows (text wrapped at
        /// the column's width), columns joined by colsep, trailing blanks trimmed; then the feedback.
        /// </summary>
        void Print(Column[] columns, List<object[]> rows)
        {
            if (rows.Count == 0)
            {
                if (feedback > 0)
                {
                    output.WriteLine();
                    output.WriteLine("no rows selected");
                    output.WriteLine();
                }
                return;
            }
            var widths = new int[columns.Length];
            var cells = rows.Select(r => new string[columns.Length]).ToList();
            for (int c = 0; c < columns.Length; c++)
            {
                string format;
                int width;
                if (formats.TryGetValue(columns[c].Name, out format) && format.StartsWith("a", StringComparison.OrdinalIgnoreCase))
                    width = int.Parse(format.Substring(1));
                else if (columns[c].Number)
                {
                    if (format == null && numFormat.Length > 0)
                        format = numFormat;
                    width = Math.Max(format == null ? numWidth : format.Length + 1, columns[c].Name.Length);
                }
                else
                    width = columns[c].Width;
                widths[c] = width;
                for (int r = 0; r < rows.Count; r++)
                {
                    var value = rows[r][c];
                    cells[r][c] = value == null ? "" : value is decimal ? (format != null ? Format((decimal)value, format) : Plain((decimal)value, width)) : (string)value;
                }
            }

            int perPage = pageSize == 0 ? int.MaxValue : Math.Max(1, pageSize - (heading ? 3 : 1));
            for (int r = 0; r < rows.Count; r++)
            {
                if (r % perPage == 0 && pageSize > 0)
                {
                    output.WriteLine();
                    if (heading)
                    {
                        Line(columns.Select((col, c) => col.Number ? col.Name.PadLeft(widths[c]) : Cut(col.Name, widths[c]).PadRight(widths[c])));
                        Line(widths.Select(w => new string('-', w)));
                    }
                }
                // a text value longer than its column goes on in the next lines
                for (int part = 0; ; part++)
                {
                    bool more = false;
                    var fields = new List<string>();
                    for (int c = 0; c < columns.Length; c++)
                    {
                        var cell = cells[r][c];
                        if (columns[c].Number && !(rows[r][c] is string))
                            fields.Add(part == 0 ? cell.PadLeft(widths[c]) : new string(' ', widths[c]));
                        else
                        {
                            int from = part * widths[c];
                            fields.Add((from < cell.Length ? cell.Substring(from, Math.Min(widths[c], cell.Length - from)) : "").PadRight(widths[c]));
                            more |= from + widths[c] < cell.Length;
                        }
                    }
                    Line(fields);
                    if (!more)
                        break;
                }
            }
            if (feedback > 0 && rows.Count >= feedback)
            {
                output.WriteLine();
                output.WriteLine(rows.Count == 1 ? "1 row selected." : rows.Count + " rows selected.");
                output.WriteLine();
            }
        }

        static string Cut(string text, int width)
        {
            return text.Length > width ? text.Substring(0, width) : text;
        }

        void Line(IEnumerable<string> fields)
        {
            output.WriteLine(string.Join(colSep, fields).TrimEnd());
        }
    }
}
