/*
 * Measures how much space the Oracle database takes and compares it with disk capacity, for either
 * a single workstation or an ASM-managed server. DoAnalysis first stores the credentials in static
 * fields, because every SQL*Plus query reads them. It then loads drives (fixed local drives, or
 * ASM disk groups) and tablespaces with their datafiles and free space, and writes the matching
 * mode report followed by a per-segment analysis. Report lines go through WriteInfo. CSV values go
 * into the shared _csvProps dictionary, which InitProps must create before any report or segment
 * step writes to it. The workstation or server decision is made once, from the ASM disk group
 * count, and then cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// All state is static, so every call to DoAnalysis shares the same credentials, report path,
    /// cached mode and CSV values.
    /// </summary>
    public class DiskUsageUtils
    {
        /// <summary>
        /// Set by DoAnalysis before any query runs; GetDrives, GetTableSpaces, GetDrivesUsedByUnifi
        /// and IsWorkstation all read these two fields instead of taking parameters.
        /// </summary>
        private static string _ora_pwd = String.Empty;
        private static string _ora_user = String.Empty;
        /// <summary>
        /// Compared against a tablespace's summed MAXBYTES to decide when to print UNLIMITED. The
        /// (long) cast on the first factor makes the whole product long arithmetic, since
        /// 33,554,431 MB times 1,048,576 far exceeds the int range.
        /// </summary>
        private const  long   _datafileMaxBytes = ((long) 32 * 1024 * 1024 - 1) * 1024 * 1024; // 32TB less 1MB
        /// <summary>
        /// Empty means report lines reach only the logger; DoAnalysis sets it when a temp folder is
        /// given, and WriteInfo appends, so an existing file of that name is extended rather than
        /// replaced.
        /// </summary>
        private static string _reportFile = String.Empty;
        /// <summary>
        /// Null until IsWorkstation first queries the database; from then on it holds the answer
        /// for the rest of the process.
        /// </summary>
        private static bool? _isWorkStation;

        /// <summary>
        /// Lists the distinct first three characters of every datafile path in tablespaces whose
        /// names start with SELRALIN; Oracle treats start position 0 as 1, so a path such as
        /// C:\ORADATA\X.DBF yields "C:\", the same form as a DriveInfo name.
        /// </summary>
        private const string _queryUnifiDrives = @"
set feedback off
select distinct (substr(file_name,0,3)) from sys.dba_data_files where tablespace_name like 'SELRALIN%';
exit;
";

        /// <summary>
        /// Reads each ASM disk group's sizes in MB. colsep | lets GetDrives split rows on '|', and
        /// the wide number format prints thousands separators that GetDrives parses with
        /// AllowThousands. The column order must stay NAME, TOTAL_MB, FREE_MB, USABLE_FILE_MB, TYPE
        /// because GetDrives reads the columns by position.
        /// </summary>
        private const string _queryAsmDrives = @"
set linesize 200
set feedback off
set colsep |

column TOTAL_MB format 999,999,999,999,999
column FREE_MB format 999,999,999,999,999
column USABLE_FILE_MB format 999,999,999,999,999

SELECT NAME, TOTAL_MB, FREE_MB, USABLE_FILE_MB, TYPE
FROM v$ASM_DISKGROUP
ORDER BY NAME;
exit;
";

        /// <summary>
        /// Returns every permanent and temporary datafile with its tablespace, path, file id, size
        /// and max size in bytes, ordered by tablespace and path. linesize 200 keeps each row on
        /// one line, which GetTableSpaces needs for its six-column check; USER_BYTES is selected
        /// but never parsed.
        /// </summary>
        private const string _queryAllDatafiles = @"
set linesize 200
set feedback off
set colsep |

column TABLESPACE_NAME format a32
column FILE_NAME format a64
column BYTES format 999,999,999,999,999
column MAXBYTES format 999,999,999,999,999
column USER_BYTES format 999,999,999,999,999

SELECT TS.tablespace_name,F.file_name, f.file_id, f.bytes, f.maxbytes, f.user_bytes
  from dba_tablespaces ts,
       (SELECT FILE_NAME, FILE_ID, TABLESPACE_NAME, BYTES,
                     MAXBYTES, USER_BYTES
          from dba_data_files
         UNION ALL
        SELECT FILE_NAME, FILE_ID, TABLESPACE_NAME, BYTES,
                     MAXBYTES, USER_BYTES
          from dba_temp_files
        )  F
 where    F.tablespace_name = ts.tablespace_name
order by  TS.tablespace_name,
          F.file_name; 
exit;
";

        /// <summary>
        /// Sums the free extents per datafile; GetTableSpaces matches each row to a file by
        /// tablespace name and FILE_ID, and any file with no row here keeps FreeSpace 0, so all of
        /// it counts as used.
        /// </summary>
        private const string _queryDbaFreeSpace = @"
set linesize 200
set feedback off
set colsep |

column TABLESPACE_NAME format a32
column FREE_SPACE_BYTES format 999,999,999,999,999

SELECT TABLESPACE_NAME, FILE_ID, SUM (BYTES) FREE_SPACE_BYTES FROM DBA_FREE_SPACE GROUP BY FILE_ID, TABLESPACE_NAME ORDER BY TABLESPACE_NAME, FILE_ID;
exit;
";

        /// <summary>
        /// PL/SQL block that walks every segment of one owner schema and prints one line per
        /// segment between the markers 'Output Start:' and 'Output End.', which GetAllSegments
        /// looks for. Each line is 'key: value' fields separated by ';', and these keys must stay
        /// in step with ParseLine's switch. SECUREFILE LOBs use the SPACE_USAGE form that returns
        /// used bytes directly. Other segments use the block-fullness form, where only fully used
        /// blocks (fullb) count as used; LOBSEGMENT and LOBINDEX are renamed to the type names that
        /// call is given. Free bytes are the dba_segments size minus the used figure, and the
        /// trailing '/' executes the block.
        /// </summary>
        private const string _getAllSegments = @"
    SET linesize 1000
		declare
	   p_segment_size_blocks number;
	   p_segment_size_bytes number;
		p_used_blocks number;
		p_used_bytes number ;
		p_expired_blocks number  ;
		p_expired_bytes number;
		p_unexpired_blocks number;
		p_unexpired_bytes number;
		 unf number; 
		 unfb number; 
		 fs1 number; 
		 fs1b number; 
		 fs2 number; 
		 fs2b number; 
		 fs3 number; 
		 fs3b number; 
		 fs4 number; 
		 fs4b number; 
		 full number; 
		 fullb number; 
		 freebytes number; 
		segmentCursor SYS_REFCURSOR;    
		segmentName varchar2(200);
		segmentType varchar2(200);
		segmentSubType varchar2(200);
		segmentBytes number;
		partitionName varchar2(200);
		lobType varchar2(100);    
		totalFreeSpace number;    
		totalUsedSpace number;   
		tableSpaceName varchar2(100);
		segmentOwner varchar2(100);


		
	begin
	  totalFreeSpace := 0;
	  totalUsedSpace := 0;
	   open segmentCursor for
		select owner, segment_name, segment_type, segment_subtype, partition_name, tablespace_name, bytes from dba_segments where owner ='EVEREST' order by segment_name;

		DBMS_OUTPUT.PUT_LINE('Output Start:');
	LOOP
	  FETCH segmentCursor into segmentOwner, segmentName, segmentType, segmentSubType, partitionName, tableSpaceName, segmentBytes;
	  EXIT WHEN segmentCursor%NOTFOUND;
		
	  --DBMS_OUTPUT.PUT_LINE('segmentName: ' || segmentName || '; segmentType: ' || segmentType || ';segmentSubType: ' || segmentSubType || '; partition name: ' || partitionName);

	  if (segmentSubType = 'SECUREFILE') THEN
		  lobType :='LOB';
		  if (partitionName is not null) THEN     
			lobType := 'LOB PARTITION';
		  END IF;
		  
		   DBMS_SPACE.SPACE_USAGE(segmentOwner, segmentName, lobType, 
			  p_segment_size_blocks,
			  p_segment_size_bytes,
			  p_used_blocks,
			  p_used_bytes,
			  p_expired_blocks,
			  p_expired_bytes,
			p_unexpired_blocks     ,
			p_unexpired_bytes   ,
			partitionName    
		   );
		   --DBMS_OUTPUT.PUT_LINE('Free space in allocated space: ' || (:p_segment_size_bytes - :p_used_bytes)  / 1024 / 1024 || ' MB');
		   freeBytes :=  segmentBytes - p_used_bytes;
		   totalFreeSpace := totalFreeSpace + p_segment_size_bytes - p_used_bytes;
		   totalUsedSpace := totalUsedSpace + p_used_bytes;
		   DBMS_OUTPUT.PUT_LINE('SegmentName: ' || segmentName || '; Type: ' || segmentType || '; partition name: ' || partitionName || '; Owner: '|| segmentOwner || '; TableSpace: ' || tableSpaceName || ';UsedBytes: ' || p_used_bytes || '; FreeBytes: ' || freeBytes);
	   ELSE
			if (segmentType = 'LOBSEGMENT') THEN
				segmentType := 'LOB';
			END IF;
			
			if (segmentType = 'LOBINDEX') THEN
				segmentType := 'INDEX';
			END IF;
			dbms_space.space_usage(segmentOwner, segmentName, segmentType,                        
                        unf, unfb, 
                        fs1, fs1b, 
                        fs2, fs2b, 
                        fs3, fs3b, 
                        fs4, fs4b, 
                        full, fullb,
						partitionName); 
			totalUsedSpace := totalUsedSpace + fullb;	
			freeBytes := segmentBytes-fullb;
			DBMS_OUTPUT.PUT_LINE('SegmentName: ' || segmentName || '; Type: ' || segmentType  || '; partition name: ' || partitionName || '; Owner: '|| segmentOwner || '; TableSpace: ' || tableSpaceName || ';UsedBytes: ' || fullb || '; FreeBytes: ' || freeBytes);
	   END IF;
	   
	   END LOOP;
	   CLOSE segmentCursor;   
	   DBMS_OUTPUT.PUT_LINE('Output End.');
	   
	   --DBMS_OUTPUT.PUT_LINE('Total Free space in allocated space: ' || totalFreeSpace  / 1024 / 1024 / 1024 || ' GB');
	   --DBMS_OUTPUT.PUT_LINE('Total Used space: ' || totalUsedSpace  / 1024 / 1024 / 1024 || ' GB');
	end;
	/
";
        /// <summary>
        /// InitProps creates every key up front, so the CSV header lists the same columns on every
        /// run and later steps only overwrite values.
        /// </summary>
        private static Dictionary<string,string> _csvProps;

        /// <summary>
        /// The steps must run in order. Credentials come first because every query reads them.
        /// InitProps must precede the report generators and EvaluateSegments, which write into
        /// _csvProps. The CSV comes last so it sees every value. An exception from any query or
        /// parse propagates to the caller, and then no CSV is written.
        /// </summary>
        public static void DoAnalysis(string user, string password, string tempFolder=null)
        {
            _ora_pwd  = password;
            _ora_user = user;

            // Both loads run before the report path is set, so nothing they might report reaches
            // the text file; GetDrives returns a List, so the repeated enumerations below do not
            // re-query.
            IEnumerable<Disk>      drives     = GetDrives();
            Dictionary<string,TableSpace> tableSpaces = GetTableSpaces();

            if (!string.IsNullOrEmpty(tempFolder))
            {
                string path = Path.Combine(tempFolder, "DiskUsageReport.txt");
                _reportFile = path;
            }

            InitProps();
            // GetDrives has already cached the mode, so this call does not query the database
            // again.
            if(IsWorkstation())
                GenerateWorkstationReports(drives, tableSpaces);
            else
                GenerateWorkgroupReports(drives, tableSpaces);

            // Runs after the mode report so its section follows in the text file; it rethrows on
            // failure, which skips the CSV.
            EvaluateSegments(_ora_user, _ora_pwd);

            if (!string.IsNullOrEmpty(tempFolder))
            {
                // The machine name keeps files from different hosts apart, e.g.
                // DiskUsage_LAB01.csv.
                string path = Path.Combine(tempFolder, "DiskUsage_" + Environment.MachineName + ".csv");
                GenerateCsv(path);
            }
        }

        /// <summary>
        /// Looks up three named segments in the parsed list, writes their used and free space to
        /// the report and the CSV, then totals used bytes across every segment line. The first two
        /// take the first line with a matching name. The instance data segment can appear once per
        /// partition, so all its lines are summed and the tablespace of the first is shown. A
        /// missing segment leaves its CSV fields empty, as InitProps set them.
        /// </summary>
        private static void EvaluateSegments(string ora_user, string ora_pwd)
        {
            try
            {
                WriteInfo("");
                WriteInfo("===== Segment Analysis for UNIFI =====");
                // Runs the PL/SQL block as SYSDBA with the credentials passed in, which DoAnalysis
                // takes from the static fields.
                List<SegmentInfo> segmentList = GetAllSegments(ora_user, ora_pwd);

                WriteInfo("Most relevant segments: ");

                var streamsInfo = segmentList.FirstOrDefault(info => info.Name == "CON_ITEMSTREAMBLOB_STREAMC_LOB");
                if (streamsInfo == null)
                {
                    WriteInfo("  Segment for Streams named 'CON_ITEMSTREAMBLOB_STREAMC_LOB' not found");
                }
                else
                {
                    WriteInfo($" Space used in Streams  (Table space: {streamsInfo.TableSpace}): {ToBytesString(streamsInfo.UsedBytes)}; Free Space: {ToBytesString(streamsInfo.FreeBytes)}");
                    _csvProps["SEG_Streams_Used"]       = ToBytesString(streamsInfo.UsedBytes);
                    _csvProps["SEG_Streams_Free"]       = ToBytesString(streamsInfo.FreeBytes);
                    _csvProps["SEG_Streams_UsedBytes"]  = streamsInfo.UsedBytes.ToString();
                    _csvProps["SEG_Streams_FreeBytes"]  = streamsInfo.FreeBytes.ToString();
                }

                var sectionsInfo = segmentList.FirstOrDefault(info => info.Name == "CON_ITEMSECTIONXML_1");
                if (sectionsInfo == null)
                {
                    WriteInfo("  Segment for Sections named 'CON_ITEMSECTIONXML_1' not found");
                }
                else
                {
                    WriteInfo($" Space used in Sections (Table space: {sectionsInfo.TableSpace}): {ToBytesString(sectionsInfo.UsedBytes)}; Free Space: {ToBytesString(sectionsInfo.FreeBytes)}");
                    _csvProps["SEG_Sections_Used"]      = ToBytesString(sectionsInfo.UsedBytes);
                    _csvProps["SEG_Sections_Free"]      = ToBytesString(sectionsInfo.FreeBytes);
                    _csvProps["SEG_Sections_UsedBytes"] = sectionsInfo.UsedBytes.ToString();
                    _csvProps["SEG_Sections_FreeBytes"] = sectionsInfo.FreeBytes.ToString();
                }
                
                // A partitioned segment prints one line per partition under the same name, hence
                // Where plus Sum; e.g. partitions using 3 GB and 5 GB report 8 GB.
                List<SegmentInfo> instanceDataInfo = segmentList.Where(info => info.Name == "CON_ITEM_2_T2").ToList();
                if (instanceDataInfo == null || instanceDataInfo.Count == 0)
                {
                    WriteInfo("  Segment for Instance Data named 'CON_ITEM_2_T2' not found");
                }
                else
                {
                    long usedBytes = instanceDataInfo.Sum(info => info.UsedBytes);
                    long freeBytes = instanceDataInfo.Sum(info => info.FreeBytes);

                    WriteInfo($" Space used in Instance Data (Table space: {instanceDataInfo[0].TableSpace}): {ToBytesString(usedBytes)}; Free Space: {ToBytesString(freeBytes)}");
                    _csvProps["SEG_InstanceData_Used"]      = ToBytesString(usedBytes);
                    _csvProps["SEG_InstanceData_Free"]      = ToBytesString(freeBytes);
                    _csvProps["SEG_InstanceData_UsedBytes"] = usedBytes.ToString();
                    _csvProps["SEG_InstanceData_FreeBytes"] = freeBytes.ToString();
                }

                WriteInfo("");
                // Counts every line, partitions included; an empty list gives 0.
                long totalUsedBytes = segmentList.Sum(info => info.UsedBytes);
                WriteInfo($"Total Space used (in all Segments): {ToBytesString(totalUsedBytes)}");
            }
            catch (Exception e)
            {
                // Logs and rethrows, so DoAnalysis stops before writing the CSV.
                Logger.Warn("Problem occurred in Segment analysis: " + e);
                throw;
            }
        }

        /// <summary>
        /// Builds one header row from the keys and one data row from the values, both comma-joined
        /// in dictionary order, then cuts the trailing comma from each. InitProps always fills the
        /// dictionary, so neither string is empty when trimmed. File.WriteAllText replaces any
        /// existing file of that name.
        /// </summary>
        private static void GenerateCsv(string f)
        {
            string header = string.Empty;
            string line = string.Empty;

            foreach (var prop in _csvProps)
            {
                header += prop.Key + ",";
                line += prop.Value + ",";
            }
            header = header.Substring(0, header.Length-1);
            line = line.Substring(0, line.Length - 1);

            File.WriteAllText(f, header + Environment.NewLine + line + Environment.NewLine);
        }

        /// <summary>
        /// Server report. It needs an ASM disk group named DATA and exactly one datafile per
        /// tablespace, and throws otherwise. For each tablespace it shows usage against the
        /// redundancy-adjusted size of the group holding its file. Room to grow is the smaller of
        /// the summed max size and the group's usable free space, plus any free space already
        /// inside the tablespace. Warnings are collected and sent to the logger at the end, so they
        /// do not appear in the text file.
        /// </summary>
        private static void GenerateWorkgroupReports(IEnumerable<Disk> drives, Dictionary<string, TableSpace> tableSpaces)
        {
            // Fills the CSV before any of the checks below can throw.
            UpdateWorkGroupProps(drives, tableSpaces);
            
            WriteInfo("");
            WriteInfo("UNIFI Application Server Drive Space Analysis Report");
            WriteInfo("");

            var warnings = new List<string>();

            // Matching ignores case, so a group listed as data is found too.
            var dataDisk = drives.FirstOrDefault(d => d.Drive.Equals("DATA",StringComparison.CurrentCultureIgnoreCase));
            if (dataDisk == null)
                throw new Exception("Could not find ASM 'DATA' drive");

            WriteInfo("====== Report From ASM Drive: +"+dataDisk.Drive + " ======");
            WriteInfo("");
            WriteInfo("  Raw ASM Total Size                  : " + ToBytesString(dataDisk.TotalBytes));
            WriteInfo("  Raw ASM Space Available             : " + ToBytesString(dataDisk.AvailableBytes));
            // The adjusted figures allow for mirroring; see Disk.AsmAdjustedTotalBytes for how the
            // total is derived.
            WriteInfo("  Actual ASM Total Space              : " + ToBytesString(dataDisk.AsmAdjustedTotalBytes));
            WriteInfo("  Actual ASM Space Available          : " + ToBytesString(dataDisk.AsmAdjustedAvailableBytes));
            WriteInfo("  Percent Used                        : " + $"{dataDisk.PercentUsed:P1}");
            WriteInfo("  ASM Redundancy Type                 : " + dataDisk.AsmRedundancyType);
            WriteInfo("  Space available for UNIFI to expand : " + ToBytesString(dataDisk.AsmAdjustedAvailableBytes));
            WriteInfo("");
            WriteInfo("            Tablespace  Allocated  High Water       Free  Total Disk Size  % Used      Quota  ASM Available");
            WriteInfo("  -------------------- ---------- ----------- ---------- ---------------- ------- ---------- --------------");

            // PercentUsed is computed on raw sizes, so 0.8 means 80% of the raw disk group space
            // is taken.
            if(dataDisk.PercentUsed>=0.8)
                warnings.Add("ASM drive usage is over 80%.");
            
            foreach (var t in tableSpaces.Values)
            {
                // FilterForDrive is empty here, so DataFileCount counts every file of the
                // tablespace.
                if(t.DataFileCount != 1)
                    throw new Exception("For ASM, we expect to only have one datafile per tablespace.  This tablespace has: "+t.DataFileCount);
                var d = t.DataFiles.First();
                // ASM paths begin with '+' and the group name; matching is by prefix, so the
                // group with the longest name that begins the path is chosen.
                var disk = drives.Where(nd => d.FileName.StartsWith("+" + nd.Drive, StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(nd => nd.Drive.Length).FirstOrDefault();
                if (disk == null)
                    throw new Exception("Could not find ASM drive associated with tablespace: " + t.Name);
                string quota = ToBytesString(t.MaxPossibleUsage);
                // The datafile query sums MAXBYTES per tablespace; at or above the per-file limit
                // the quota prints as UNLIMITED.
                if (t.MaxPossibleUsage >= _datafileMaxBytes)
                    quota = "UNLIMITED";
                // Example: max size 500 GB and 300 GB usable in the group gives 300 GB; adding 20
                // GB already free inside the tablespace gives 320 GB.
                long availableSpace = disk.AsmAdjustedAvailableBytes;
                if (t.MaxPossibleUsage < disk.AsmAdjustedAvailableBytes)
                    availableSpace = t.MaxPossibleUsage;

                availableSpace += t.FreeSpace; // any free space we already have.

                // % Used divides the tablespace's used bytes by the adjusted size of the whole
                // disk group, not by the tablespace's own allocation.
                string message = string.Format($"  {t.Name,20} {ToBytesString(t.AllocatedSpace),10} {ToBytesString(t.UsedBytes),11} {ToBytesString(t.FreeSpace),10} {ToBytesString(disk.AsmAdjustedTotalBytes),16} {((double)t.UsedBytes) / disk.AsmAdjustedTotalBytes,7:P1} {quota,10} {ToBytesString(availableSpace),14}");
                WriteInfo(message);
                // 10*1024*1024 still fits in int, and multiplying by the double 1024.0 moves the
                // product into double before it could overflow.
                if(availableSpace < (10*1024*1024*1024.0))
                    warnings.Add($"{t.Name} has less than 10GB of available space.");

                // The quota must fall in a band from 68% to 72% of the adjusted group size; e.g.
                // 1,000 GB adjusted gives 680–720 GB, so a 750 GB quota warns as too high and a
                // 600 GB quota as too low. The name comparison is case-sensitive.
                if (t.Name.Equals("WATSTREAMBLOB"))
                {
                    double expected = 0.7 * disk.AsmAdjustedTotalBytes;
                    double upperLimit = 0.72 * disk.AsmAdjustedTotalBytes;
                    double lowerLimit = 0.68 * disk.AsmAdjustedTotalBytes;

                    if (t.MaxPossibleUsage > upperLimit)
                    {
                        string expectedSizeString = ToBytesString((long)expected);
                        warnings.Add($"WATSTREAMBLOB quota is set higher than the expected 70% of total size value expected ({expectedSizeString})");
                    }
                    
                    if (t.MaxPossibleUsage < lowerLimit)
                    {
                        string expectedSizeString = ToBytesString((long)expected);
                        warnings.Add($"WATSTREAMBLOB quota is set lower than the expected 70% of total size value expected ({expectedSizeString})");
                    }
                }
            }

            if (warnings.Count > 0)
            {
                foreach (string w in warnings)
                    Logger.Warn("\r\nWARNING: " + w);
            }
            WriteInfo("");
        }

        /// <summary>
        /// Workstation report. It first prints a table over all files of every tablespace, then one
        /// section per fixed drive. Setting FilterForDrive on each tablespace makes every property
        /// count only the datafiles on that drive. A drive's room to grow subtracts the growth its
        /// datafiles may still claim and, for the system drive, a 20% reserve. FilterForDrive is
        /// shared state on the tablespaces and is cleared at the end, so later readers see
        /// whole-tablespace figures again.
        /// </summary>
        private static void GenerateWorkstationReports(IEnumerable<Disk> drives, Dictionary<string,TableSpace> tableSpaces)
        {
            // Runs while FilterForDrive is still empty, so the CSV holds totals across all drives.
            UpdateWorkstationProps(drives, tableSpaces);
            var warnings = new List<string>();

            WriteInfo("");
            WriteInfo("UNIFI Workstation Drive Space Analysis Report");
            WriteInfo("");

            WriteInfo("====== Tablespace Usage Across All Drives ======");
            WriteInfo("");
            WriteInfo("          Tablespace FileCount Allocated   High Water       Free  % Used   Reserved  % Reserve Used");
            WriteInfo("  ------------------ --------- ---------- ----------- ---------- ------- ---------- ---------------");
            foreach (TableSpace t in tableSpaces.Values)
            {
                string message = string.Format("{0,20} {1,9:D} {2,10} {3,11} {4,10} {5,7:P0} {6,10} {7,15:P0}", 
                                               t.Name,
                                               t.DataFileCount,
                                               ToBytesString(t.AllocatedSpace),
                                               ToBytesString(t.UsedBytes),
                                               ToBytesString(t.FreeSpace),
                                               t.PercentUsed,
                                               ToBytesString(t.MaxPossibleUsage), 
                                               t.PercentMaxUsed);
                WriteInfo(message);   
                // The L suffix keeps the constant long, since 20*1024^3 is above the int range;
                // e.g. a 100 GB max with 85 GB used leaves 15 GB and warns.
                if (t.MaxPossibleUsage - t.UsedBytes < (20*1024*1024*1024L))
                {
                    warnings.Add("Tablespace " + t.Name + " has less than 20GB of space available.\r\nEither remove data from the system or add an additional drive.");
                }
            }

            if (warnings.Count > 0)
            {
                foreach (string w in warnings)
                    Logger.Warn("\r\nWARNING: " + w);
            }
            WriteInfo("");

            foreach (Disk d in drives)
            {
                // Warnings are collected per drive and logged right after that drive's section.
                warnings = new List<string>();
                long availableForIncrement = 0L;
                foreach (TableSpace t in tableSpaces.Values)
                {
                    // Drive names look like "C:\", so the filter keeps files whose path starts
                    // with that root.
                    t.FilterForDrive = d.Drive;
                    // Growth the files on this drive may still claim: max size minus allocated
                    // size, e.g. a 32 GB max file that has 12 GB allocated adds 20 GB.
                    availableForIncrement += (t.MaxPossibleUsage - t.AllocatedSpace); 
                }

                long reservedIfSystemDrive = 0L;
                // On the system drive 20% of the total size is held back; e.g. a 500 GB C: drive
                // reserves 100 GB.
                if (d.SystemDrive)
                    reservedIfSystemDrive = (long)(0.20 * d.TotalBytes);

                // Example: 200 GB free, a 100 GB reserve and 60 GB of pending growth leave 40 GB.
                // A drive that holds no datafiles always shows 0.
                long availableForUnifi = d.AvailableBytes - reservedIfSystemDrive - availableForIncrement;
                if (!d.IsUsedByUnifi)
                    availableForUnifi = 0L;

                if (d.IsUsedByUnifi)
                {
                    // A negative result means the files' max sizes exceed what the drive can hold;
                    // it is reported as 0 with a warning.
                    if (availableForUnifi < 0L)
                    {
                        warnings.Add("The max sizes of the data files is greater than the space available on this drive.\r\nThis can cause UNIFI to fail to add additional data files.  Please contact Talrelor support for\r\nassistance.");
                        availableForUnifi = 0L;
                    }
                    else if (availableForUnifi < (20 * 1024 * 1024 * 1024L))
                    {
                        warnings.Add("Less than 20GB is available for UNIFI to expand on this drive.  If no other drives\r\nare available, consider adding a drive to UNIFI");
                    }
                }
                WriteInfo("====== Report From Drive: " + d.Drive + " ======");
                WriteInfo("  Total Size              : " + ToBytesString(d.TotalBytes));
                WriteInfo("  Space Available         : " + ToBytesString(d.AvailableBytes));
                WriteInfo("  Drive Used by UNIFI     : " + d.IsUsedByUnifi);
                WriteInfo("  Space available for UNIFI to expand : " + ToBytesString(availableForUnifi));

                // This table reads the same properties as the first one, now limited to files on
                // this drive.
                if (d.IsUsedByUnifi)
                {
                    WriteInfo("");
                    WriteInfo("          Tablespace FileCount Allocated       Used       Free  % Used   Reserved  % Reserve Used");
                    WriteInfo("  ------------------ --------- ---------- ---------- ---------- ------- ---------- ---------------");

                    foreach (TableSpace t in tableSpaces.Values)
                    {
                        string message = string.Format("{0,20} {1,9:D} {2,10} {3,10} {4,10} {5,7:P0} {6,10} {7,15:P0}", t.Name,
                                                       t.DataFileCount,
                                                       ToBytesString(t.AllocatedSpace),
                                                       ToBytesString(t.UsedBytes),
                                                       ToBytesString(t.FreeSpace),
                                                       t.PercentUsed,
                                                       ToBytesString(t.MaxPossibleUsage),
                                                       t.PercentMaxUsed);
                        WriteInfo(message);
                    }
                }

                if (warnings.Count > 0)
                {
                    foreach (string w in warnings)
                        Logger.Warn("\r\nWARNING: " + w);
                }

                WriteInfo("");
            }

            // cleanup
            foreach (TableSpace t in tableSpaces.Values)
                t.FilterForDrive = string.Empty;
        }

        /// <summary>
        /// Runs the segment block as SYSDBA and parses only the lines between the two markers.
        /// Banners and echoed settings before 'Output Start:' are skipped, and reading stops at
        /// 'Output End.'. If the start marker never appears, the list is empty; EvaluateSegments
        /// then reports all three segments as not found and a total of zero.
        /// </summary>
        static List<SegmentInfo> GetAllSegments(string ora_user, string ora_pwd)
        {
            string ret = SqlPlusUtils.LaunchSqlScript(_getAllSegments, ora_user, ora_pwd, showFeedback: true, asSysDba: true);
            var allSegments = new List<SegmentInfo>();

            StringReader sr = new StringReader(ret);
            string line;
            bool foundOutputStart = false;
            while ((line = sr.ReadLine()) != null)
            {
                if (!foundOutputStart)
                {
                    // Exact comparison, so the marker line must arrive without surrounding spaces.
                    if (line == "Output Start:")
                    {
                        foundOutputStart = true;
                    }
                    continue;
                }

                if (line == "Output End.")
                {
                    break;
                }

                // Every line between the markers must parse, or ParseLine throws and the whole
                // segment analysis fails.
                SegmentInfo info = ParseLine(line) ;
                allSegments.Add(info);
            }   
            return allSegments;
        }

        /// <summary>
        /// Splits a segment line on ';' into fields and each field on ':' into key and value,
        /// trimming both. Unknown keys are ignored, and missing keys leave nulls or 0. A field
        /// without ':' throws at kv[1], and a value is cut at its first ':'. Example: "SegmentName:
        /// X; Type: LOB;UsedBytes: 8192" gives Name X, Type LOB and UsedBytes 8192.
        /// </summary>
        static SegmentInfo ParseLine(string line)
        {
            string[] pairs = line.Split(';');
            SegmentInfo ret = new SegmentInfo();
            foreach(string pair in pairs)
            {
                string[] kv = pair.Split(':');
                string key = kv[0].Trim();
                string value = kv[1].Trim();
                switch (key)
                {
                    case "SegmentName":
                        ret.Name = value;
                        break;
                    case "Type":
                        ret.Type = value;
                        break;
                    case "partition name":
                        ret.PartitionName = value;
                        break;
                    case "Owner":
                        ret.Owner = value;
                        break;
                    case "TableSpace":
                        ret.TableSpace = value;
                        break;
                    case "UsedBytes":
                        ret.UsedBytes = long.Parse(value);
                        break;
                    case "FreeBytes":
                        ret.FreeBytes = long.Parse(value);
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// On a workstation, each ready fixed drive from DriveInfo becomes a Disk. It is marked as
        /// used when some datafile path starts with its root, and as the system drive when the
        /// Windows system directory lies on it. On a server, each ASM disk group parsed from
        /// SQL*Plus becomes a Disk, with sizes converted from MB to bytes. The method throws if
        /// nothing is found, so callers can rely on a non-empty list.
        /// </summary>
        private static IEnumerable<Disk> GetDrives()
        {
            using (var logFun = new LogFun())
            {
                var disks = new List<Disk>();
                if (IsWorkstation())
                {
                    var drives = DriveInfo.GetDrives();
                    List<string> drivesUsedByUnifi = GetDrivesUsedByUnifi();
                    // Removable, network and not-ready drives are skipped; reading TotalSize of a
                    // drive that is not ready would throw.
                    foreach (var drive in drives.Where(drive => drive.IsReady && drive.DriveType.Equals(DriveType.Fixed)))
                    {
                        var d = new Disk
                        {
                            Drive = drive.Name,
                            AvailableBytes = drive.AvailableFreeSpace,
                            TotalBytes = drive.TotalSize,
                            IsUsedByUnifi = drivesUsedByUnifi.Contains(drive.Name,StringComparer.InvariantCultureIgnoreCase),
                            AsmAdjustedAvailableBytes = 0L
                        };
                        // A system directory such as C:\Windows\system32 starts with the drive
                        // name "C:\"; this StartsWith is case-sensitive.
                        d.SystemDrive = Environment.SystemDirectory.StartsWith(d.Drive);
                        disks.Add(d);
                    }
                }
                else
                {
                    string data = SqlPlusUtils.LaunchSqlScript(_queryAsmDrives, _ora_user, _ora_pwd, showFeedback: true, asSysDba: true);
                    StringReader sr = new StringReader(data);
                    string line;
                    bool foundLines = false;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Data rows follow the dashed underline SQL*Plus prints beneath the
                        // headings, and the heading lines before it are skipped; every later line
                        // must split into exactly five parts.
                        if (line.StartsWith("-----"))
                        {
                            foundLines = true;
                        }
                        else if (foundLines)
                        {
                            var parts = line.Split('|');
                            if (parts.Length != 5)
                                throw new Exception("Unexpected data format");
                            // The MB values are parsed with thousands separators and scaled by
                            // 1024*1024, e.g. TOTAL_MB "1,024" becomes 1,073,741,824 bytes.
                            // USABLE_FILE_MB becomes AsmAdjustedAvailableBytes, the free space
                            // left once redundancy is allowed for.
                            var d = new Disk
                            {
                                Drive = parts[0].Trim(),
                                TotalBytes = ((long) long.Parse(parts[1].Trim(), NumberStyles.AllowThousands))*1024*1024,
                                AvailableBytes = ((long) long.Parse(parts[2].Trim(), NumberStyles.AllowThousands))*1024*1024,
                                AsmAdjustedAvailableBytes = ((long) long.Parse(parts[3].Trim(), NumberStyles.AllowThousands))*1024*1024,
                                AsmRedundancyType = parts[4].Trim(),
                                SystemDrive = false
                            };
                            // Only the group named DATA, in any case, is marked as used.
                            d.IsUsedByUnifi = d.Drive.Equals("DATA", StringComparison.InvariantCultureIgnoreCase); // all Workgroup server drives are under ASM.
                            disks.Add(d);
                        }
                    }
                }
                // Both branches can end up empty (no fixed ready drive, or no disk group rows),
                // and the report code assumes at least one drive.
                if (disks.Count == 0)
                    throw new Exception("Did not find any drives to analyze");
                return disks;
            }
        }

        /// <summary>
        /// Returns every trimmed output line of the drive query. The caller only checks whether a
        /// drive name is in the list, so heading or blank lines do no harm unless one equals a
        /// drive name.
        /// </summary>
        static List<string> GetDrivesUsedByUnifi()
        {
            List<string> unifiDrives = new List<string>();
            string ret = SqlPlusUtils.LaunchSqlScript(_queryUnifiDrives, _ora_user, _ora_pwd, showFeedback:true, asSysDba:true);
            StringReader sr = new StringReader(ret);
            string line;

            while ((line = sr.ReadLine()) != null)
            {
                unifiDrives.Add(line.Trim());
            }
            return unifiDrives;
        }

        /// <summary>
        /// Works in two passes. The first builds one TableSpace per name from the datafile listing.
        /// The second attaches free space per file from DBA_FREE_SPACE, looked up by tablespace
        /// name and file id, so it depends on the first. A free-space row whose tablespace or file
        /// id was not listed throws.
        /// </summary>
        private static Dictionary<string,TableSpace> GetTableSpaces()
        {
            using (var logFun = new LogFun())
            {
                var tableSpaces = new Dictionary<string, TableSpace>();
                string data = SqlPlusUtils.LaunchSqlScript(_queryAllDatafiles, _ora_user, _ora_pwd, showFeedback: true, asSysDba: true);
                var sr = new StringReader(data);
                string line;
                bool foundLines = false;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith("-----"))
                    {
                        foundLines = true;
                    }
                    else if (foundLines)
                    {
                        var parts = line.Split('|');
                        if (parts.Length != 6)
                            throw new Exception("Unexpected data format - Columns=" + parts.Length + " \r\n" + line);
                        // BYTES and MAXBYTES are already in bytes, printed with thousands
                        // separators by the column format.
                        var ft = new DataFile
                        {
                            TableSpaceName = parts[0].Trim(),
                            FileName = parts[1].Trim(),
                            FileId = int.Parse(parts[2].Trim()),
                            SizeOnDisk = long.Parse(parts[3].Trim(), NumberStyles.AllowThousands),
                            MaxSize = long.Parse(parts[4].Trim(), NumberStyles.AllowThousands)
                        };
                        // Rows arrive sorted by tablespace, but the dictionary lookup works in any
                        // order.
                        if (!tableSpaces.ContainsKey(ft.TableSpaceName))
                        {
                            tableSpaces[ft.TableSpaceName] = new TableSpace() {Name = ft.TableSpaceName};
                        }
                        tableSpaces[ft.TableSpaceName].DataFiles.Add(ft);
                    }
                }
                data = SqlPlusUtils.LaunchSqlScript(_queryDbaFreeSpace, _ora_user, _ora_pwd, showFeedback: true, asSysDba: true);
                sr = new StringReader(data);
                foundLines = false;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith("-----"))
                    {
                        foundLines = true;
                    }
                    else if (foundLines)
                    {
                        var parts = line.Split('|');
                        if (parts.Length != 3)
                            throw new Exception("Unexpected data format");

                        var file_id = int.Parse(parts[1].Trim());
                        DataFile datafile = tableSpaces[parts[0].Trim()].DataFiles.First(d => d.FileId == file_id);
                        if (datafile == null)
                            throw new Exception("Could not find datafile: " + file_id);
                        // Each (tablespace, file) pair appears once because of the GROUP BY, so
                        // this assignment sets the value rather than adding to it.
                        datafile.FreeSpace = long.Parse(parts[2].Trim(),NumberStyles.AllowThousands);
                    }
                }
                return tableSpaces;
            }
        }

        /// <summary>
        /// A database with no ASM disk groups counts as a workstation, and any count above zero
        /// means a server. The first result line is parsed as the count. A non-numeric line throws
        /// FormatException before the cache is set, so the next call queries again.
        /// </summary>
        static bool IsWorkstation()
        {
            if (_isWorkStation != null) // cache it to not query the database again
                return _isWorkStation.Value;

            using (var logFun = new LogFun())
            {
                string ret = SqlPlusUtils.LaunchSqlScript(@"
                    select count(1) from v$asm_diskgroup;
                    exit;", _ora_user, _ora_pwd, showFeedback:true, asSysDba:true);

                int count = int.Parse(SqlPlusUtils.GetFirstSqlResultsLine(ret).Trim());
                _isWorkStation = count == 0;
                return _isWorkStation.Value;
            }
        }

        /// <summary>
        /// Recreates the CSV column set with placeholder values. Later writers only assign keys
        /// created here, so this order is the CSV column order. FileCount defaults to "1" and
        /// ASM_Redundancy to "N/A"; these stay when the tablespace or the DATA group is absent.
        /// </summary>
        private static void InitProps()
        {
            _csvProps = new Dictionary<string, string>();

            _csvProps["Type"] = string.Empty;
            _csvProps["Name"] = Environment.MachineName;
            _csvProps["DateTime"] = DateTime.Now.ToString("u");
            _csvProps["TotalUsed"] = string.Empty;
            _csvProps["TotalAvailable"] = string.Empty;
            _csvProps["TotalUsedBytes"] = string.Empty;
            _csvProps["TotalAvailableBytes"] = string.Empty;

            // Workgroup only:
            _csvProps["ASM_Redundancy"] = "N/A";

            // Workstation + Workgroup use these:
            _csvProps["WATBLOB_FileCount"] = "1";
            _csvProps["WATBLOB_Allocated"] = string.Empty;
            _csvProps["WATBLOB_Used"] = string.Empty;
            _csvProps["WATBLOB_Reserved/Quota"] = string.Empty;
            _csvProps["WATBLOB_AllocatedBytes"] = string.Empty;
            _csvProps["WATBLOB_UsedBytes"] = string.Empty;
            _csvProps["WATBLOB_Reserved/QuotaBytes"] = string.Empty;
            _csvProps["WATDATA_FileCount"] = "1";
            _csvProps["WATDATA_Allocated"] = string.Empty;
            _csvProps["WATDATA_Used"] = string.Empty;
            _csvProps["WATDATA_Reserved/Quota"] = string.Empty;
            _csvProps["WATDATA_AllocatedBytes"] = string.Empty;
            _csvProps["WATDATA_UsedBytes"] = string.Empty;
            _csvProps["WATDATA_Reserved/QuotaBytes"] = string.Empty;
            _csvProps["WATINDEX_FileCount"] = "1";
            _csvProps["WATINDEX_Allocated"] = string.Empty;
            _csvProps["WATINDEX_Used"] = string.Empty;
            _csvProps["WATINDEX_Reserved/Quota"] = string.Empty;
            _csvProps["WATINDEX_AllocatedBytes"] = string.Empty;
            _csvProps["WATINDEX_UsedBytes"] = string.Empty;
            _csvProps["WATINDEX_Reserved/QuotaBytes"] = string.Empty;
            _csvProps["WATSTREAMBLOB_FileCount"] = "1";
            _csvProps["WATSTREAMBLOB_Allocated"] = string.Empty;
            _csvProps["WATSTREAMBLOB_Used"] = string.Empty;
            _csvProps["WATSTREAMBLOB_Reserved/Quota"] = string.Empty;
            _csvProps["WATSTREAMBLOB_AllocatedBytes"] = string.Empty;
            _csvProps["WATSTREAMBLOB_UsedBytes"] = string.Empty;
            _csvProps["WATSTREAMBLOB_Reserved/QuotaBytes"] = string.Empty;

            // These stay empty when EvaluateSegments cannot find the named segment.
            _csvProps["SEG_Streams_Used"] = string.Empty;
            _csvProps["SEG_Streams_Free"] = string.Empty;
            _csvProps["SEG_Streams_UsedBytes"] = string.Empty;
            _csvProps["SEG_Streams_FreeBytes"] = string.Empty;
            _csvProps["SEG_Sections_Used"] = string.Empty;
            _csvProps["SEG_Sections_Free"] = string.Empty;
            _csvProps["SEG_Sections_UsedBytes"] = string.Empty;
            _csvProps["SEG_Sections_FreeBytes"] = string.Empty;
            _csvProps["SEG_InstanceData_Used"] = string.Empty;
            _csvProps["SEG_InstanceData_Free"] = string.Empty;
            _csvProps["SEG_InstanceData_UsedBytes"] = string.Empty;
            _csvProps["SEG_InstanceData_FreeBytes"] = string.Empty;

        }

        /// <summary>
        /// Fills the CSV for a server. The four SELRALIN tablespaces get their sizes, with FileCount
        /// fixed at "1" because the server report requires a single datafile per tablespace.
        /// TotalUsed sums used bytes over every tablespace, not just these four. TotalAvailable is
        /// the DATA group's redundancy-adjusted free space. The name checks are case-sensitive.
        /// </summary>
        private static void UpdateWorkGroupProps(IEnumerable<Disk> drives, Dictionary<string, TableSpace> tableSpaces)
        {
            long usedSum = 0L;
            foreach (var t in tableSpaces.Values)
            {
                if (t.Name.Equals("WATBLOB") || t.Name.Equals("WATDATA") || t.Name.Equals("WATINDEX") || t.Name.Equals("WATSTREAMBLOB"))
                {
                    _csvProps[t.Name + "_FileCount"] = "1";
                    _csvProps[t.Name + "_Allocated"] = ToBytesString(t.AllocatedSpace);
                    _csvProps[t.Name + "_AllocatedBytes"] = t.AllocatedSpace.ToString();
                    _csvProps[t.Name + "_Used"] = ToBytesString(t.UsedBytes);
                    _csvProps[t.Name + "_UsedBytes"] = t.UsedBytes.ToString();
                    _csvProps[t.Name + "_Reserved/Quota"] = ToBytesString(t.MaxPossibleUsage);
                    _csvProps[t.Name + "_Reserved/QuotaBytes"] = t.MaxPossibleUsage.ToString();
                }
                usedSum += t.UsedBytes;
            }

            _csvProps["Type"] = "Workgroup";
            _csvProps["TotalUsed"] = ToBytesString(usedSum);
            _csvProps["TotalUsedBytes"] = usedSum.ToString();

            foreach (Disk dataDisk in drives)
            {
                if (dataDisk.Drive.Equals("DATA", StringComparison.InvariantCultureIgnoreCase))
                {
                    _csvProps["ASM_Redundancy"] = dataDisk.AsmRedundancyType;
                    _csvProps["TotalAvailable"] = ToBytesString(dataDisk.AsmAdjustedAvailableBytes);
                    _csvProps["TotalAvailableBytes"] = dataDisk.AsmAdjustedAvailableBytes.ToString();
                }
            }
        }

        /// <summary>
        /// Same per-tablespace columns as the server version, but FileCount is the real number of
        /// datafiles. TotalAvailable adds the raw free space of drives holding datafiles, e.g. 50
        /// GB on C: and 200 GB on D: give 250 GB. It leaves out the system-drive reserve and the
        /// growth deduction that the per-drive report applies.
        /// </summary>
        private static void UpdateWorkstationProps(IEnumerable<Disk> drives, Dictionary<string, TableSpace> tableSpaces)
        {
            long usedBytesSum = 0L;
            foreach (var t in tableSpaces.Values)
            {
                if (t.Name.Equals("WATBLOB") || t.Name.Equals("WATDATA") || t.Name.Equals("WATINDEX") || t.Name.Equals("WATSTREAMBLOB"))
                {
                    _csvProps[t.Name + "_FileCount"] = t.DataFileCount.ToString();
                    _csvProps[t.Name + "_Allocated"] = ToBytesString(t.AllocatedSpace);
                    _csvProps[t.Name + "_AllocatedBytes"] = t.AllocatedSpace.ToString();
                    _csvProps[t.Name + "_Used"] = ToBytesString(t.UsedBytes);
                    _csvProps[t.Name + "_UsedBytes"] = t.UsedBytes.ToString();
                    _csvProps[t.Name + "_Reserved/Quota"] = ToBytesString(t.MaxPossibleUsage);
                    _csvProps[t.Name + "_Reserved/QuotaBytes"] = t.MaxPossibleUsage.ToString();
                }
                usedBytesSum += t.UsedBytes;
            }

            _csvProps["Type"] = "Workstation";
            _csvProps["TotalUsed"] = ToBytesString(usedBytesSum);
            _csvProps["TotalUsedBytes"] = usedBytesSum.ToString();

            long totalAvailable = 0L;
            foreach (Disk d in drives)
            {
                if (d.IsUsedByUnifi)
                    totalAvailable += d.AvailableBytes;
            }
            _csvProps["TotalAvailable"]      = ToBytesString(totalAvailable);
            _csvProps["TotalAvailableBytes"] = totalAvailable.ToString();
        }

        /// <summary>
        /// The ulong cast means callers must pass non-negative values; a negative long would be
        /// reinterpreted as a number near 2^64.
        /// </summary>
        private static string ToBytesString(long bytes)
        {
             return StringFormatter.FormatSizeString((ulong) bytes);
        }

        /// <summary>
        /// Each call opens, appends to and closes the report file, so lines land in call order; the
        /// same text also goes to Logger.Info, and an empty string gives a blank line.
        /// </summary>
        private static void WriteInfo(string info)
        {
            if (!string.IsNullOrEmpty(_reportFile))
                File.AppendAllText(_reportFile, info+Environment.NewLine);
            Logger.Info(info);
        }

        /// <summary>
        /// Aggregates one tablespace's datafiles, with every size property re-summed from the files
        /// on each read. When FilterForDrive is empty all files count; otherwise only files whose
        /// path starts with it, e.g. "D:\". Used space is always SizeOnDisk minus FreeSpace.
        /// </summary>
        private class TableSpace
        {
            public string Name;
            /// <summary>
            /// Null or empty means no filter; otherwise a case-insensitive path prefix, set and
            /// cleared by GenerateWorkstationReports.
            /// </summary>
            public string FilterForDrive;
            public readonly List<DataFile> DataFiles = new List<DataFile>();
            public long AllocatedSpace
            {
                get
                {
                    long ret = 0L;
                    foreach (var d in DataFiles)
                    {
                        if(string.IsNullOrEmpty(FilterForDrive))
                            ret += d.SizeOnDisk;
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                            ret += d.SizeOnDisk;
                    }
                    return ret;
                }
            }
            public long FreeSpace
            {
                get
                {
                    long ret = 0L;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                            ret += d.FreeSpace;
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                            ret += d.FreeSpace;
                    }
                    return ret;
                }
            }
            /// <summary>
            /// Used over allocated, and 0 when nothing is allocated; e.g. 10 GB allocated with 2 GB
            /// free gives 0.8.
            /// </summary>
            public double PercentUsed
            {
                get
                {
                    long used = 0L;
                    long total = 0L;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                        {
                            used += (d.SizeOnDisk - d.FreeSpace);
                            total += d.SizeOnDisk;
                        }
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            used += (d.SizeOnDisk - d.FreeSpace);
                            total += d.SizeOnDisk;
                        }
                    }
                    if (total == 0)
                        return 0.0;
                    return ((double)used / total);
                }
            }
            /// <summary>
            /// Shown as High Water in the reports; a file with no free-space row counts in full.
            /// </summary>
            public long UsedBytes
            {
                get
                {
                    long ret = 0L;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                            ret += (d.SizeOnDisk - d.FreeSpace);
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                            ret += (d.SizeOnDisk - d.FreeSpace);
                    }
                    return ret;
                }
            }
            /// <summary>
            /// Sum of the files' MAXBYTES, printed as Reserved on workstations and as Quota on
            /// servers.
            /// </summary>
            public long MaxPossibleUsage
            {
                get
                {
                    long ret = 0L;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                            ret += d.MaxSize;
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                            ret += d.MaxSize;
                    }
                    return ret;
                }
            }
            /// <summary>
            /// Used bytes over summed max sizes, and 0 when the sum is 0; e.g. 30 GB used of a 120
            /// GB maximum gives 0.25.
            /// </summary>
            public double PercentMaxUsed
            {
                get
                {
                    long maxPos = 0L;
                    long maxUsed = 0L;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                        {
                            maxPos += d.MaxSize;
                            maxUsed += d.SizeOnDisk - d.FreeSpace;
                        }
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            maxPos += d.MaxSize;
                            maxUsed += d.SizeOnDisk - d.FreeSpace;
                        }
                    }
                    if(maxPos==0L)
                        return 0;
                    return (double)maxUsed / maxPos;
                }
            }
            public int DataFileCount
            {
                get
                {
                    int ret = 0;
                    foreach (var d in DataFiles)
                    {
                        if (string.IsNullOrEmpty(FilterForDrive))
                            ret++;
                        else if (d.FileName.StartsWith(FilterForDrive, StringComparison.OrdinalIgnoreCase))
                            ret++;
                    }
                    return ret;
                }
            }
        }

        /// <summary>
        /// One row of the datafile query, plus FreeSpace filled in later from the free-space query;
        /// all sizes are in bytes.
        /// </summary>
        class DataFile
        {
            public int    FileId;
            public string FileName;
            public long   FreeSpace;
            public long   MaxSize;
            public long   SizeOnDisk;
            public string TableSpaceName;

            public double PercentOfMaxUsed
            {
                get
                {
                    return 1 - ((double) (SizeOnDisk - FreeSpace))/MaxSize;
                }
            }
            public double PercentUsed
            {
                get
                {
                    return 1 - ((double)FreeSpace) / SizeOnDisk;
                }
            }
        }

        /// <summary>
        /// One local drive or one ASM disk group, with sizes in bytes; local drives leave
        /// AsmAdjustedAvailableBytes at 0 and AsmRedundancyType null.
        /// </summary>
        class Disk
        {
            public long   AsmAdjustedAvailableBytes;
            public string AsmRedundancyType;
            public long   AvailableBytes;
            public string Drive;
            public bool   IsUsedByUnifi;
            public bool SystemDrive;
            public long   TotalBytes;

            /// <summary>
            /// Scales the raw total by the ratio of usable to raw free space to estimate the
            /// capacity left after mirroring; e.g. 2,000 GB raw, 800 GB raw free and 400 GB usable
            /// give 2,000 × 400 / 800 = 1,000 GB. The double cast keeps the product from
            /// overflowing long.
            /// </summary>
            public long AsmAdjustedTotalBytes
            {
                get
                {
                    return (long) (TotalBytes*(double) AsmAdjustedAvailableBytes/AvailableBytes);
                }
            }
            /// <summary>
            /// Raw used share; e.g. 2,000 GB total with 500 GB free gives 0.75.
            /// </summary>
            public double PercentUsed
            {
                get
                {
                    return (TotalBytes - AvailableBytes) / ((double) TotalBytes);
                }
            }
        }
        /// <summary>
        /// One parsed segment line. UsedBytes is either full blocks' bytes or SecureFile used
        /// bytes, and FreeBytes is the segment size minus that.
        /// </summary>
        internal class SegmentInfo
        {
            public long FreeBytes { get; set; }
            public string Name { get; set; }
            public string Owner { get; set; }
            public string PartitionName { get; set; }
            public string TableSpace { get; set; }
            public string Type { get; set; }
            public long UsedBytes { get; set; }
        }
    }
}
