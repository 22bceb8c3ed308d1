/*
 * Builds a histogram of how many stored streams share each reference count and writes it to the
 * log and, if a folder is given, to a report file. DoAnalysis stores the credentials and report
 * path in static fields. GatherStreamRefs then runs a SQL*Plus script as sysdba with those
 * credentials and parses its comma-separated rows, and WriteStreamRefInfosReport prints one
 * aligned line per reference count. The fields are only set by DoAnalysis, so it must run first,
 * and a later call without tempFolder keeps the earlier report path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    public class OSMUtils
    {
        static string _ora_pwd = string.Empty;
        static string _ora_user = string.Empty;
        static string _reportFile = string.Empty;

        public static void DoAnalysis(string user, string password, string tempFolder = null)
        {
            _ora_pwd = password;
            _ora_user = user;
            if (!String.IsNullOrEmpty(tempFolder))
            {
                var reportFile = Path.Combine(tempFolder, "StreamRefReport.txt");
                _reportFile = reportFile;
            }
            var streamRefInfos = GatherStreamRefs();
            WriteStreamRefInfosReport(streamRefInfos);
        }

        /// <summary>
        /// Holds one histogram row. RefCount is how many con_itemstream rows share a storage id,
        /// NumberOfStreams is how many storage ids have that count, the online and offline figures
        /// sum stream rows with isbinarydataindb 1 and 0, and SummedUpSizeInDB sums their
        /// con_streaminfo.streamsize.
        /// </summary>
        private class StreamRefInfo
        {
            public uint RefCount { get; set; }
            public uint NumberOfStreams { get; set; }
            public uint NumberOfOnlineRefs { get; set; }
            public uint NumberOfOfflineRefs { get; set; }
            public ulong SummedUpSizeInDB { get; set; }
        }

        private static List<StreamRefInfo> GatherStreamRefs()
        {
            // The inner query counts rows per storageid, and the join drops storage ids missing
            // from con_streaminfo. Example: storage X with 3 rows, Y with 3 and Z with 1 give a
            // row for refcount 1 with 1 stream and a row for refcount 3 with 2 streams. colsep ,
            // makes each row splittable, and feedback off removes the row-count message.
            var sqlScript = @"
set linesize 200
set feedback off
set colsep ,

column streamrefcount format 999999999999999
column number_of_streams format 999999999999999
column NumberOnlineRefs format 999999999999999
column NumberOfflineRefs format 999999999999999
column summmedOnlineStreamSize format 999999999999999

select streamrefcount, 
    count(*) as number_of_streams,        
    sum(Is_Online) as NumberOnlineRefs,
    sum(Is_Offline) as NumberOfflineRefs,
    sum(streamsize) as summmedOnlineStreamSize 
  from 
(
  select a.storageid,  a.streamrefcount, b.streamsize, 
  (select count(*) from everest.con_itemstream c where isbinarydataindb=0 and c.storageid=a.storageid) as Is_Offline,
  (select count(*) from everest.con_itemstream c where isbinarydataindb=1 and c.storageid=a.storageid) as Is_Online
  from
  (
    select storageid, count(*)  as streamrefcount  from everest.con_itemstream group by storageid
  ) a,
  everest.con_streaminfo b
  where a.storageid = b.storageid
)
group by streamrefcount order by streamrefcount;

exit;
";
            const string sysDbaRole = "sysdba";
            const bool errorOnWarning = true;

            var streamRefInfos = new List<StreamRefInfo>();
            var outStr = SqlPlusUtils.LaunchSqlScript(sqlScript, _ora_user, _ora_pwd, as_sysdba: true, principalName: sysDbaRole, throwOnError: errorOnWarning);

            var stringReader = new StringReader(outStr);
            string line;
            var resultsSeen = false;
            while ((line = stringReader.ReadLine()) != null)
            {
                // Everything up to and including the dashed header underline is skipped. After it,
                // blank lines and repeated page headers are skipped, and every other line must
                // split into exactly five fields, or an exception ends the parse.
                if (line.StartsWith("-----"))
                {
                    resultsSeen = true;
                    continue;
                }

                if (resultsSeen)
                {
                    if (String.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("STREAMREFCOUNT", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var columns = line.Split(',');
                    if (columns.Length != 5) throw new Exception("Unexpected data format - Columns=" + columns.Length + " \r\n" + line);
                    var streamRefInfo = new StreamRefInfo()
                    {
                        RefCount = uint.Parse(columns[0].Trim()),
                        NumberOfStreams = uint.Parse(columns[1].Trim()),
                        NumberOfOnlineRefs = uint.Parse(columns[2].Trim()),
                        NumberOfOfflineRefs = uint.Parse(columns[3].Trim()),
                        SummedUpSizeInDB = ulong.Parse(columns[4].Trim()),
                    };
                    streamRefInfos.Add(streamRefInfo);
                }
            }
            return streamRefInfos;
        }

        private static void WriteInfo(string info)
        {
            if (!String.IsNullOrEmpty(_reportFile))
            {
                // AppendAllText adds to an existing file, so repeated runs stack their reports in
                // the same StreamRefReport.txt.
                File.AppendAllText(_reportFile, info + Environment.NewLine);
            }
            Logger.Info(info);
        }

        private static string ToBytesString(ulong bytes)
        {
            return StringFormatter.FormatSizeString(bytes);
        }

        private static void WriteStreamRefInfosReport(List<StreamRefInfo> streamRefInfos)
        {
            WriteInfo("");
            WriteInfo("Stream Reference histogram:");
            WriteInfo("");
            WriteInfo("          Ref Count  Number of Streams  Number of online refs  Number of offline refs Summed up size in DB");
            WriteInfo("  ----------------- ------------------ ---------------------- ----------------------- --------------------");
            foreach (var info in streamRefInfos)
            {

                // Field widths 19, 18, 22, 23 and 20 match the dashed header columns above, so the
                // values stay right-aligned under them.
                var curLine = string.Format("{0,19} {1,18:D} {2,22:D} {3,23:D} {4,20}",
                    info.RefCount, info.NumberOfStreams, info.NumberOfOnlineRefs, info.NumberOfOfflineRefs, ToBytesString(info.SummedUpSizeInDB));
                WriteInfo(curLine);
            }
        }
    }
}
