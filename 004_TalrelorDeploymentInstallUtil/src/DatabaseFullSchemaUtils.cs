/*
 * Upgrades an Oracle schema by moving the large binary columns of two tables into a dedicated
 * tablespace. Each step runs a SQL*Plus script as sysdba and reads the first result line. The
 * apply method reads the current LOB size, turns it into initial and maximum gigabyte sizes, and
 * replaces the maximum with an ASM-based value for WKG installs. It then creates the tablespace,
 * moves the LOBs, rebuilds unusable indexes and drops the helper procedures, in that order. It
 * finishes by re-checking the status and throwing unless both LOBs are found in the new
 * tablespace.
 */
using System;
using System.IO;
using Talrelor.Deployment.Lib;
namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// Holds no mutable state; each public method opens its own SQL*Plus session with the
    /// credentials passed in, so methods can be called separately as long as the tablespace exists
    /// before LOBs are moved.
    /// </summary>
    public static class DatabaseFullSchemaUtils
    {
        /// <summary>
        /// Sums segment bytes for LOBs of the two tables that are still outside WATSTREAMBLOB; nvl
        /// turns the no-rows case into 0, so GetTotalLobSize parses "0" rather than failing once
        /// every LOB has been moved.
        /// </summary>
        private const string SqlScriptComputeLobSize = "select nvl(sum(a.bytes),0) from dba_segments a, dba_lobs b where a.segment_name = b.segment_name " +
                "and b.table_name in ('CON_ITEMSTREAMBLOB' , 'CON_ITEMSECTIONXML') and a.tablespace_name != 'WATSTREAMBLOB'";


        /// <summary>
        /// The {0} placeholder is filled with the tablespace name; Is161DbFullSchemaFixApplied
        /// treats a count of exactly 2 as fully applied.
        /// </summary>
        private const string

        //find out if watstreamblob tablespace already exists
        SqlScriptCountLobsInTablespace = "SELECT COUNT(*) FROM DBA_LOBS WHERE TABLESPACE_NAME = '{0}' and table_name in ('CON_ITEMSTREAMBLOB' , 'CON_ITEMSECTIONXML') ;";

        //this is the lob data file. it is usedfor both creating the data file and tablespace
        private const string SqlScriptCreateLobDataFile = "\r\nset serveroutput on \r\nvar selralin_status number;\r\nexec :selralin_status := -1;\r\n\r\nCREATE OR REPLACE\r\nPROCEDURE SELRALIN_CREATE_WATSTREAMBLOB_TBS\r\n  (\r\n    max_size       NUMBER ,\r\n    Init_size      NUMBER,\r\n    SelralinInstallType CHAR,\r\n    DRIVELETTER    CHAR,\r\n    selralin_status OUT NUMBER )\r\nAS\r\n  SQLSTR3          VARCHAR2(500);\r\n  SQLSTR5          VARCHAR2(500);\r\n  SQLSTR           VARCHAR2(500);\r\n  str3_smtbs       VARCHAR2(500);\r\n  file_path        VARCHAR2(200);\r\n  no_of_sm_files   NUMBER;\r\n  tbs_strn         VARCHAR2(200);\r\n  n                NUMBER;\r\n  num_files        NUMBER;\r\n  tbs_check        NUMBER;\r\n  tbs_watblob_strn VARCHAR2(200);\r\n  TEMP_COUNT       NUMBER;\r\nBEGIN\r\n  TEMP_COUNT:=0;\r\n  SQLSTR    := 'SELECT COUNT(*) FROM DBA_TABLESPACES WHERE TABLESPACE_NAME = ''WATSTREAMBLOB''';\r\n  SQLSTR5   :='ALTER USER \"EVEREST\" QUOTA UNLIMITED ON \"WATSTREAMBLOB\"';\r\n  selralin_status := -1;\r\n  no_of_sm_files   := ROUND(init_size/20) + 1;\r\n  IF no_of_sm_files < 9 THEN\r\n    num_files      :=9;\r\n  ELSE\r\n    num_files:=no_of_sm_files+1;\r\n  END IF;\r\n  file_path        := DRIVELETTER || ':\\talrelor\\oracle\\oradata\\UNIFI\\WATSTREAMBLOB.dbf ';\r\n  IF SelralinInstallType ='WKG' THEN\r\n    EXECUTE IMMEDIATE SQLSTR INTO TEMP_COUNT;\r\n    IF TEMP_COUNT = 0 THEN\r\n      SQLSTR3    :='CREATE BIGFILE TABLESPACE \"WATSTREAMBLOB\" DATAFILE SIZE ' || init_size || 'G ' || 'AUTOEXTEND ON MAXSIZE ' || max_size || 'G' || ' NOLOGGING EXTENT MANAGEMENT LOCAL SEGMENT SPACE MANAGEMENT AUTO';\r\n      DBMS_OUTPUT.PUT_LINE(SQLSTR3);\r\n      EXECUTE immediate SQLSTR3;\r\n      EXECUTE IMMEDIATE SQLSTR INTO TEMP_COUNT;\r\n      IF TEMP_COUNT = 1 THEN\r\n        DBMS_OUTPUT.PUT_LINE('Tablespace on WKG Created');\r\n        COMMIT;\r\n      END IF;\r\n    ELSE\r\n      DBMS_OUTPUT.PUT_LINE('Tablespace on WKG already created');\r\n    END IF;\r\n  END IF;\r\n  IF SelralinInstallType  ='WRK' THEN\r\n    EXECUTE IMMEDIATE sqlstr INTO TEMP_COUNT;\r\n    file_path:= DRIVELETTER || ':\\talrelor\\oracle\\oradata\\UNIFI\\WATSTREAMBLOB.dbf';\r\n    IF TEMP_COUNT = 0 THEN\r\n      str3_smtbs := 'CREATE TABLESPACE \"WATSTREAMBLOB\" DATAFILE ''' || file_path || ''' SIZE ' || 400|| 'M ' || 'AUTOEXTEND ON NEXT 1G  MAXSIZE 20G' || ' NOLOGGING EXTENT MANAGEMENT LOCAL SEGMENT SPACE MANAGEMENT AUTO';\r\n      DBMS_OUTPUT.put_line (str3_smtbs);\r\n      EXECUTE immediate str3_smtbs;\r\n      EXECUTE IMMEDIATE SQLSTR INTO TBS_CHECK;\r\n      IF TBS_CHECK = 1 THEN\r\n        DBMS_OUTPUT.PUT_LINE('Tablespace on WRK Created');\r\n        FOR i IN 1..num_files\r\n        LOOP\r\n          tbs_strn:='ALTER TABLESPACE \"WATSTREAMBLOB\" ADD DATAFILE ''' || driveletter || ':\\talrelor\\oracle\\oradata\\UNIFI\\watstreamblob' || i || '.dbf ''' || ' size 100M  AUTOEXTEND ON NEXT 1G MAXSIZE 20G';\r\n          DBMS_OUTPUT.PUT_LINE(tbs_strn);\r\n          EXECUTE immediate tbs_strn;\r\n        END LOOP;\r\n        COMMIT;\r\n      END IF;\r\n    ELSE\r\n      DBMS_OUTPUT.PUT_LINE('Tablespace on WRK already exists');\r\n    END IF;\r\n  END IF;\r\n  execute immediate SQLSTR5;\r\n  DBMS_OUTPUT.PUT_LINE('QUOTA Granted to Everest');\r\n  selralin_status := 0;\r\nEXCEPTION\r\nWHEN OTHERS THEN\r\n  DBMS_OUTPUT.PUT_LINE(SUBSTR(SQLERRM,1,255));\r\nEND SELRALIN_CREATE_WATSTREAMBLOB_TBS;\r\n/ \r\n\r\nexecute SELRALIN_CREATE_WATSTREAMBLOB_TBS({0},{1},'{2}','{3}', :selralin_status);\r\nprint selralin_status;";

        //use this to determine how much free space left in ASM. useful for determing the MAX size for our lob data files
        private const string

        SqlScriptGetAsmFreeSpace = "select  sum(FREE_MB)  from v$asm_diskgroup where name='DATA';";

        //this is the script to move lob data from default tablespace to watstreamblob
        private const string SqlScriptMoveLobs = "\r\nset serveroutput on \r\nvar selralin_status number;\r\nexec :selralin_status := -1;\r\n\r\ncreate or replace procedure selralin_move_blob(selralin_status OUT number)  as \r\n    CURSOR move_blobs\r\n    IS\r\n        select table_name,  column_name, segment_name  from dba_lobs where tablespace_name='WATBLOB' and securefile='YES' and partitioned='NO' and table_name IN ('CON_ITEMSTREAMBLOB', 'CON_ITEMSECTIONXML') order by table_name;    \r\n               \r\n    stmt   VARCHAR2 (500);\r\n    stmt2  varchar2(500);\r\n    TEMP_COUNT2 number;\r\nBEGIN\r\n    selralin_status := -1;\r\n    FOR row1 IN move_blobs\r\n    LOOP\r\n        stmt :='ALTER TABLE' || ' EVEREST.' || row1.table_name || ' MOVE LOB(' || row1.column_name || ')' ||  ' STORE AS SECUREFILE ' || row1.segment_name || '(' || 'TABLESPACE WATSTREAMBLOB' ||' ) NOLOGGING';\r\n        DBMS_OUTPUT.put_line (stmt);\r\n        EXECUTE IMMEDIATE stmt;\r\n        DBMS_OUTPUT.put_line ('Move ' || row1.column_name ||' done');\r\n    END LOOP;\r\n    selralin_status := 0;\r\n    EXCEPTION\r\n      WHEN OTHERS THEN\r\n       DBMS_OUTPUT.PUT_LINE(SUBSTR(SQLERRM,1,255));\r\nEND;\r\n/\r\nexecute selralin_move_blob(:selralin_status);\r\nprint selralin_status;";

        //used after we move our lobs using ddl. the grants/ddl makes indicies go unusable, so we rebuild them
        private const string SqlScriptRebuildIndicies = "\r\nset serveroutput on\r\nvar selralin_status number;\r\nexec :selralin_status := -1;\r\n\r\ncreate or replace procedure selralin_rebuild_index(selralin_status OUT number)  as \r\n    CURSOR index_rebuild\r\n    IS\r\n        SELECT index_name from dba_indexes where owner='EVEREST' and status='UNUSABLE'; \r\n\r\n    stmt   VARCHAR2 (200);\r\nBEGIN\r\n    FOR row1 IN index_rebuild\r\n    LOOP\r\n        stmt :='ALTER INDEX EVEREST.' ||  row1.index_name ||  ' REBUILD';\r\n        DBMS_OUTPUT.put_line (stmt); \r\n\r\n        EXECUTE IMMEDIATE stmt;\r\n    END LOOP;\r\n    selralin_status := 0;\r\nEND;\r\n/\r\nexecute selralin_rebuild_index(:selralin_status);\r\nprint selralin_status;";

        /// <summary>
        /// Drops all three helper procedures created by the create, move and rebuild scripts; it
        /// runs last, after every procedure has been executed.
        /// </summary>
        private const string
        SqlScriptDropProcs = "\r\ndrop procedure selralin_create_watstreamblob_tbs;\r\ndrop procedure selralin_move_blob;\r\ndrop procedure selralin_rebuild_index;";


        /// <summary>
        /// Checks to see if the full schema "db patch" is already applied to the unifi database,
        /// if not, it applies it.
        /// </summary>
        public static void Apply161DbFullSchemaPatch(string oraSysUser, string oraSysPwd, string installType, string drive)
        {
            //get the total size of the lob data - this is a pre-requisite to computing the initial and max sizes of our datafile
            var lobSize = GetTotalLobSize(oraSysUser, oraSysPwd);

            //compute initial and max size of lob datafile.
            //these may be recomputed later in the case of wkg installs
            ulong initialSize, maxSize;
            // Both outputs are whole gigabytes, because the create script appends 'G' to them;
            // initialSize is left unchanged for WKG installs.
            ComputeLobExtents(lobSize, out initialSize, out maxSize);

            //WKG installs need to compute the max size based
            //on the free space available in the ASM
            if (installType.Equals("WKG"))
            {
                // For WKG installs the maximum comes only from 70% of the ASM free space,
                // discarding the value from ComputeLobExtents.
                maxSize = GetMaxLobSizeForAsm(GetAsmFreeSpace(oraSysUser, oraSysPwd));
            }

            //initialize the watstreamblob datafile
            CreateDataFileAndTableSpace(oraSysUser, oraSysPwd, initialSize, maxSize, installType, drive.Substring(0, 1));

            //move our lob data from EVEREST default tablespace to WATSTREAMBLOB
            MoveLobData(oraSysUser, oraSysPwd);

            //rebuild indicies
            RebuildIndicies(oraSysUser, oraSysPwd);

            //remove stored procedures
            RemoveStoredProcedures(oraSysUser, oraSysPwd);

            //if the schema fix is not applied at this point, the patch failed abjectly
            if (Is161DbFullSchemaFixApplied(oraSysUser, oraSysPwd) != DbFullSchemaPatchStatus.PatchApplied) throw new Exception("ERROR: LOB Patch not fully applied");
        }

        /// <summary>
        /// Determines the appropriate initial and max size for our lob datafile
        /// </summary>
        public static void ComputeLobExtents(ulong lobSize, out ulong initialSize, out ulong maxSize)
        {
            //start off with an initial size that is 110% of the total lob data size (recast as an int value)
            var lobGigs = lobSize / 1024 / 1024 / 1024;
            // Integer division truncates to whole GiB before scaling, e.g. 10737418240 bytes gives
            // lobGigs 10 and initialSize 11, while 1.5 GiB gives lobGigs 1 and initialSize 1 (1.1
            // truncated); 0 bytes gives 0, which the create step raises to 1.
            initialSize = (ulong)(lobGigs*1.1);

            //compute the max size, using using an overhead factor that takes
            //into account dead space, memory usage, etc
            maxSize = ComputeLobSpaceRequired(lobGigs);
        }

        /// <summary>
        /// The product is truncated before the constant is added, e.g. lobSize 10 gives 16 plus
        /// 32, so 48.
        /// </summary>
        public static ulong ComputeLobSpaceRequired(ulong lobSize)
        {
            //for some reason, to correctly compute a max size that will accomodate all space needed for the upgrade,
            //we need to take the total size of lob data, multiply it by some factor (60% so far), and add 32GB
            return (ulong)(lobSize * 1.6) + 32ul;
        }

        /// <summary>
        /// Creates the WATSTREAMBLOB data file and tablespace.
        /// For WKG installs, the datafile is created directly on an ASM.
        /// For standalone/network workstation installs we have to create the 
        /// data file on the local d-drive
        /// </summary>
        /// <param name="initialSize">Initial file size</param>
        /// <param name="maxSize">Max file Size</param>
        public static void CreateDataFileAndTableSpace(string oraSysUser, string oraSysPwd, ulong initialSize, ulong maxSize,
                                             string installType, string driveLetter = null)
        {
            // The LogFun scope is disposed when the block exits, including when one of the
            // exceptions below is thrown.
            using (var fun = new LogFun())
            {
                //for WRK installs, the target directories must already exist
                //on the local drive before the datafile can be created
                if (installType == "WRK")
                {
                    // For drive "D" this yields "D:\talrelor\oracle\oradata\UNIFI\", the same
                    // folder the procedure uses for its WRK datafiles; CreateDirectory does
                    // nothing when the folder already exists.
                    var dir = string.Format("{0}:\\talrelor\\oracle\\oradata\\UNIFI\\", driveLetter);
                    Directory.CreateDirectory(dir);
                }

                //whether we're creating a datafile on a local drive, or on a ASM, the datafile and tablespace creation
                //happens in the same stored procedure
                var finalScript = string.Format(SqlScriptCreateLobDataFile, maxSize, Math.Max(initialSize, 1), EscapeSqlLiteral(installType), EscapeSqlLiteral(driveLetter));


                // The script defines and runs SELRALIN_CREATE_WATSTREAMBLOB_TBS. For WKG it creates one
                // bigfile tablespace sized from the initial and max arguments. For WRK it creates
                // a fixed 400M/20G datafile and adds num_files extra 100M files, where num_files
                // is 9 unless ROUND(init/20)+1 is at least 9, e.g. init 200 gives 11 and so 12
                // files. Both paths skip creation when the tablespace exists and then grant the
                // EVEREST quota.
                var results = SqlPlusUtils.LaunchSqlScript(finalScript, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);
                // The procedure sets selralin_status to 0 only at its end; its exception handler prints
                // SQLERRM and leaves the -1 set by the script, so any PL/SQL error lands here as a
                // thrown exception, and a non-numeric line makes int.Parse throw.
                var ok = int.Parse(resultLine) == 0;
                if (!ok) throw new Exception(string.Format("ERROR: Failed to create datafile(initial {0}, max {1} ", initialSize, maxSize));
            }
        }

        /// <summary>
        /// Gets the amount of free space available on the ASM.
        /// </summary>
        public static ulong GetAsmFreeSpace(string oraSysUser, string oraSysPwd)
        {
            using (var fun = new LogFun())
            {
                // Sums FREE_MB over the ASM disk group named DATA, so the result is in megabytes.
                var results = SqlPlusUtils.LaunchSqlScript(SqlScriptGetAsmFreeSpace, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);

                //if we're unable to get the free space, that's an error - stop the upgrade
                //so we don't blindly try to create a huge data file when it's unncessary 
                double freeSpace;
                // Any non-numeric first line, such as an error text, throws here rather than
                // returning 0.
                if (!double.TryParse(resultLine, out freeSpace)) throw new Exception("ERROR: Failed to determine ASM total free space");

                // Converts megabytes to bytes, e.g. 500000 MB becomes 524288000000;
                // Convert.ToUInt64 rounds the double to the nearest integer and throws
                // OverflowException for negative values.
                return Convert.ToUInt64(freeSpace)*1024*1024;
            }
        }

        /// <summary>
        /// Computes the max LOB data file size based on the amount of available free space on the ASM.
        /// </summary>
        /// <returns>max size in GB</returns>
        public static ulong GetMaxLobSizeForAsm(ulong freeAsmSpace)
        {
            // Keeps 70% of the free bytes and truncates to whole GiB, e.g. 524288000000 bytes
            // gives 350000 MB, which is 341.796875 GiB, returned as 341.
            return (ulong)((freeAsmSpace * 0.7)/1024/1024/1024);
        }

        /// <summary>
        /// Gets the total size (in bytes) of all LOB data
        /// </summary>
        public static ulong GetTotalLobSize(string oraSysUser, string oraSysPwd)
        {
            using (var fun = new LogFun())
            {
                // Runs the nvl-wrapped sum, so an empty match returns 0 rather than a blank line.
                var results = SqlPlusUtils.LaunchSqlScript(SqlScriptComputeLobSize, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);


                //if we're unable to get the lob size, that's an error - stop the upgrade
                //so we don't blindly try to create a huge data file when it's unncessary 
                double sz;
                if (!double.TryParse(resultLine, out sz)) throw new Exception("ERROR: Failed to determine total lob size");

                // The value stays in bytes; ComputeLobExtents does the conversion to gigabytes.
                return Convert.ToUInt64(sz);
            }
        }

        /// <summary>
        /// Determines if the patch is already applied, by running a query
        /// to see if the WATSTREAMBLOB tablespace is created, and that all lob data 
        /// is contained within that tablespace.
        /// </summary>
        public static DbFullSchemaPatchStatus Is161DbFullSchemaFixApplied(string oraSysUser, string oraSysPwd)
        {
            // Stays PatchNotApplied when the tablespace query returns 0.
            var toRet = DbFullSchemaPatchStatus.PatchNotApplied;
            using (var fun = new LogFun())
            {
                //search for the existence of the WATSTREAMBLOB tbs
                var results = SqlPlusUtils.LaunchSqlScript(string.Format("SELECT COUNT(*) FROM DBA_TABLESPACES WHERE TABLESPACE_NAME = '{0}';", "WATSTREAMBLOB"),
                                                           oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                // The count is 0 or 1, since tablespace names are unique in DBA_TABLESPACES.
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);


                //a non-zero count indicates that, at a minimum, the tablespace exists
                //from here, we need to determine if all lobs are now contained within the new tablespace
                //to do that, we need to query for the count of lobs in that tablespace
                var lobsFixed = int.Parse(resultLine) != 0;
                if (lobsFixed)
                {
                    // Existing tablespace alone only counts as partial; the LOB count decides full
                    // application.
                    toRet = DbFullSchemaPatchStatus.PatchPartiallyApplied;
                    results = SqlPlusUtils.LaunchSqlScript(string.Format(SqlScriptCountLobsInTablespace, "WATSTREAMBLOB"),
                                                                                                        oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                    // Counts DBA_LOBS rows for the two tables whose tablespace is WATSTREAMBLOB.
                    var resultLines = SqlPlusUtils.GetFirstSqlResultsLine(results);

                    //this is the number of lobs that exist within our generated tablespace
                    //it should be 2 (con_itemsection, con_itemstreamblob)
                    var count = int.Parse(resultLines);
                    // Any other count, fewer or more, leaves the status as PatchPartiallyApplied.
                    if (count == 2)
                        toRet = DbFullSchemaPatchStatus.PatchApplied;
                }
            }

            // The apply method throws unless this returns PatchApplied.
            return toRet;
        }

        /// <summary>
        /// Runs selralin_move_blob, which loops over the non-partitioned SECUREFILE LOBs of the two
        /// tables selected by its cursor and issues ALTER TABLE ... MOVE LOB into WATSTREAMBLOB
        /// with NOLOGGING, keeping each segment name. It must run after the tablespace is created.
        /// If the cursor finds no rows, the status is still 0.
        /// </summary>
        public static void MoveLobData(string oraSysUser, string oraSysPwd)
        {
            using (var fun = new LogFun())
            {
                //create the procedure and then execute it
                var results = SqlPlusUtils.LaunchSqlScript(SqlScriptMoveLobs, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);
                // As with the create step, an error inside the procedure is caught and printed,
                // leaving status -1, so this throws.
                var ok = int.Parse(resultLine) == 0;
                if (!ok) throw new Exception("Failed to move LOB data to new tablespace");
            }
        }

        /// <summary>
        /// Rebuilds every EVEREST index that DBA_INDEXES reports as UNUSABLE; it runs after
        /// MoveLobData because the moves leave indexes unusable.
        /// </summary>
        public static void RebuildIndicies(string oraSysUser, string oraSysPwd)
        {
            using (var fun = new LogFun())
            {
                var results = SqlPlusUtils.LaunchSqlScript(SqlScriptRebuildIndicies, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);
                // selralin_rebuild_index has no exception handler, so a failed rebuild stops the
                // procedure before it sets 0 and the -1 from the script is printed.
                var ok = int.Parse(resultLine) == 0;
                if (!ok) throw new Exception("ERROR: Procedure to rebuild indicies failed");
            }
        }

        /// <summary>
        /// The output is not checked, so a failed drop does not stop the upgrade; the final status
        /// check in the apply method still runs.
        /// </summary>
        public static void RemoveStoredProcedures(string oraSysUser, string oraSysPwd)
        {
            using (var fun = new LogFun())
            {
                //drop the helper procedures
                SqlPlusUtils.LaunchSqlScript(SqlScriptDropProcs, oraSysUser, oraSysPwd, true, null, null, null, "sysdba");
            }
        }

        /// <summary>
        /// Gets the lob size of a specific column in a specific tablespace.
        /// </summary>
        private static ulong GetLobSize(string oraSysUser, string oraSysPwd, string lobColumnName, string lobTableSpace)
        {
            // Filters dba_lobs by table_name and tablespace_name using the two arguments, with
            // quotes doubled; the SUM has no nvl, so a no-match result makes TryParse fail and
            // throw.
            using (var fun = new LogFun())
            {
                //this gets the total size (in bytes) of the specific LOB(s) in the specific tablespace
                var results = SqlPlusUtils.LaunchSqlScript(string.Format(
                    "SELECT SUM(a.bytes) FROM dba_segments a, dba_lobs b WHERE a.segment_name = b.segment_name AND " +
                    "b.table_name = '{0}' AND b.tablespace_name  = '{1}';", EscapeSqlLiteral(lobColumnName), EscapeSqlLiteral(lobTableSpace)), oraSysUser,
                    oraSysPwd, true, null,
                    null, null, "sysdba");
                var resultLine = SqlPlusUtils.GetFirstSqlResultsLine(results);


                //if we're unable to get the lob size, that's an error - stop the upgrade
                //so we don't blindly try to create a huge data file when it's unncessary 
                double sz;
                if (!double.TryParse(resultLine, out sz)) throw new Exception("ERROR: Failed to determine lob size for column " + lobColumnName);

                // Returns bytes, rounded to the nearest integer by Convert.ToUInt64.
                return Convert.ToUInt64(sz);
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit safely inside a quoted SQL literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // For example "it's" becomes "it''s"; null passes through, and string.Format then
            // renders it as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        #region Nested type: DbFullSchemaPatchStatus

        /// <summary>
        /// Returned by Is161DbFullSchemaFixApplied; the values are ordered by how far the patch has
        /// progressed.
        /// </summary>
        public enum DbFullSchemaPatchStatus
        {
            /// <summary>
            /// The WATSTREAMBLOB tablespace does not exist.
            /// </summary>
            PatchNotApplied,
            /// <summary>
            /// The tablespace exists, but the LOB count in it is not 2.
            /// </summary>
            PatchPartiallyApplied,
            /// <summary>
            /// The tablespace exists and holds exactly two LOBs of the two tables.
            /// </summary>
            PatchApplied
        }

        #endregion
    }
}
