/*
 * Measures the lab database and turns the figures into Metric objects: total and per-tablespace
 * sizes, content item counts by base type and by category, and counts of streams whose binary data
 * is held in the database. Each Get...Metric method runs its own SQL*Plus queries and fills a
 * Metric's data entries, its Value and a readable Comment. RunMonitorTask reports the three
 * metrics when metrics logging is on. GatherUsageNumbers writes their Comments to usageDetails.txt
 * instead. ConfigureDeploymentMonitorTask creates or deletes a Windows scheduled task that
 * launches this tool with the arguments database reportsize.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;
using Talrelor.Lib.Logging.Metrics;

namespace Talrelor.Deployment.InstallUtil
{
    public class DepMonitor
    {
        /// <summary>
        /// The same name is used to create and to delete the schedule, so the two schtasks calls
        /// must agree on it.
        /// </summary>
        private const string KTaskName = "SelralinDepMonitor";
        /// <summary>
        /// These credentials are the fallback for GetDatabaseSizeMetric when no user or password is
        /// passed, which is always the case from RunMonitorTask.
        /// </summary>
        private const string KOraOwner = "sys";
        private const string KOraSysPwd = "<oracle-sys-password>";
        private const string KDepDbMetricName = "TablespacesSize";
        private const string KDepContentItemMetricName = "ContentItemCount";
        private const string KDepStreamMetricName = "StreamCount";

        /// <summary>
        /// With enabled true, the task is created (or replaced) and one report is run at once. With
        /// false, the task is deleted.
        /// </summary>
        public static void ConfigureDeploymentMonitorTask(bool enabled)
        {
            using (new LogFun())
            {
                if (enabled)
                {
                    var reg = new InstallationRegistrar();
                    var appPath = Path.Combine(reg.ServerBinDir, "Talrelor.Deployment.InstallUtil.exe");

                    // create the scheduled task - 
                    var args = string.Format("/create /sc hourly /mo 12 /f /tn {0} /RU SYSTEM " + @"/TR ""'{1}' database reportsize""", KTaskName, appPath);
                    // /sc hourly /mo 12 gives one run every 12 hours, and /f overwrites an
                    // existing task of the same name. /RU SYSTEM runs it under the SYSTEM account,
                    // and the single quotes keep a path with spaces together inside the /TR
                    // command.
                    ProcessUtils.LaunchAppAndWait("schtasks", args);

                    // Do a run now.
                    args = string.Format(@"database reportsize");
                    // This blocks until the immediate run has finished.
                    ProcessUtils.LaunchAppAndWait(appPath, args);
                }
                else
                {
                    // shut down the scheduled task
                    ProcessUtils.LaunchAppNoWait("schtasks", string.Empty, @"/delete /f /tn " + KTaskName);
                }
            }
        }

        /// <summary>
        /// Builds a text report from the three metrics' Comments, each followed by a blank line,
        /// and overwrites usageDetails.txt in outFolder. user and pass reach only the tablespace
        /// query; a null value falls back to the constants. In the shown code only the size metric
        /// can be null, when its queries threw, and then its block is left out. Exceptions from the
        /// count queries leave this method before any file is written.
        /// </summary>
        public void GatherUsageNumbers(string outFolder, string user, string pass)
        {
            var stm = string.Empty;
            var metric= GetDatabaseSizeMetric(user, pass);
            if (null != metric)
            {
                stm += metric.Comment + Environment.NewLine + Environment.NewLine;
            }

            // Gather additional usage numbers
            metric = GetStreamCountMetric();
            if (null != metric)
            {
                stm += metric.Comment + Environment.NewLine + Environment.NewLine;
            }
            metric = GetContentItemCountMetric();
            if (null != metric)
            {
                stm += metric.Comment + Environment.NewLine + Environment.NewLine;
            }

            File.WriteAllText(Path.Combine(outFolder, @"usageDetails.txt"), stm);
        }

        /// <summary>
        /// Reports the same three metrics through MetricsLoggerFactory using the default sys
        /// credentials. When metrics are disabled, it returns before any database query runs.
        /// </summary>
        public void RunMonitorTask()
        {
            // we can only report metrics if they are enabled.
            if (!MetricsLoggerFactory.MetricsEnabled)
            {
                return;
            }

            // database size
            var metric = GetDatabaseSizeMetric();
            if (null != metric)
            {
                MetricsLoggerFactory.Report(metric);
            }
            // stream counts
            metric = GetStreamCountMetric();
            if (null != metric)
            {
                MetricsLoggerFactory.Report(metric);
            }
            // item counts
            metric = GetContentItemCountMetric();
            if (null != metric)
            {
                MetricsLoggerFactory.Report(metric);
            }
        }


        // Private Methods *************************************>>

        private static SqlPlusResults LoadConItemCountByBaseType()
        {
            // Counts con_item rows per base type of their item type. The script gets the standard
            // header and runs as the static user. The '|'-separated output is parsed into rows
            // keyed by the names in columnNames, which are the keys GetContentItemCountMetric
            // reads.
            using (new LogFun())
            {
                var sbSql = new StringBuilder();
                sbSql.Append("\r\n");
                sbSql.Append("select t.basetype, count(*)\r\n");
                sbSql.Append("from con_item i inner join con_itemtype t on i.itemtypeid=t.itemtypeid \r\n");
                sbSql.Append("group by t.basetype\r\n");
                sbSql.Append("order by t.basetype;");
                var sql = sbSql.ToString();

                sql = SqlPlusUtils.AddSqlScriptHeader(sql, ScriptOptions.All);
                var password = DatabaseUtils.GetDbPassword();
                string curr;
                SqlPlusUtils.LaunchSqlScriptAsSelralinStaticUser(sql, password, out curr);
                string[] columnNames = { "basetype", "count" };
                return new SqlPlusResults(curr, columnNames, '|');
            }
        }

        private static SqlPlusResults LoadConItemsCountByCategory()
        {
            // Works the same way as the base-type count but groups by basecategory. Results are
            // keyed "baseCategory" with a capital C, matching what GetContentItemCountMetric
            // reads.
            using (new LogFun())
            {
                var sbSql = new StringBuilder();
                sbSql.Append("\r\n");
                sbSql.Append("select t.basecategory, count(*)\r\n");
                sbSql.Append("from con_item i inner join con_itemtype t on i.itemtypeid=t.itemtypeid \r\n");
                sbSql.Append("group by t.basecategory\r\n");
                sbSql.Append("order by t.basecategory;");
                var sql = sbSql.ToString();

                sql = SqlPlusUtils.AddSqlScriptHeader(sql, ScriptOptions.All);
                var password = DatabaseUtils.GetDbPassword();
                string curr;
                SqlPlusUtils.LaunchSqlScriptAsSelralinStaticUser(sql, password, out curr);
                string[] columnNames = { "baseCategory", "count" };
                return new SqlPlusResults(curr, columnNames, '|');
            }
        }

        private static SqlPlusResults LoadStreamCountByBaseType()
        {
            // Counts con_itemstream rows per base type of their item, keeping only rows with
            // isbinarydataindb = 1. A base type with no such streams produces no row at all.
            using (new LogFun())
            {
                var sbSql = new StringBuilder();
                sbSql.Append("\r\n");
                sbSql.Append("select t.basetype, count(s.itemid)  \r\n");
                sbSql.Append("from con_item i \r\n");
                sbSql.Append("inner join con_itemstream s on i.itemid=s.itemid \r\n");
                sbSql.Append("inner join con_itemtype t on i.itemtypeid=t.itemtypeid \r\n");
                sbSql.Append("where s.isbinarydataindb = 1 \r\n");
                sbSql.Append("group by basetype \r\n");
                sbSql.Append("order by basetype;");
                var sql = sbSql.ToString();

                sql = SqlPlusUtils.AddSqlScriptHeader(sql, ScriptOptions.All);
                var password = DatabaseUtils.GetDbPassword();
                string curr;
                SqlPlusUtils.LaunchSqlScriptAsSelralinStaticUser(sql, password, out curr);
                string[] columnNames = { "basetype", "count" };
                return new SqlPlusResults(curr, columnNames, '|');
            }
        }

        /// <summary>
        /// Sums the four tablespace sizes and returns a Database metric with formatted and raw
        /// figures plus the database age. Any exception, from a query or from the registrar, is
        /// logged and turns into null.
        /// </summary>
        private static Metric GetDatabaseSizeMetric(string user = null, string pass = null)
        {
            using (new LogFun())
            {
                try
                {
                    var startTime = DateTime.Now;

                    // Database usages numbers
                    var curUser = (user != null) ? user : KOraOwner;
                    // Each argument falls back on its own, so a caller can pass a user and still
                    // get the default password.
                    var curPass = (pass != null) ? pass : KOraSysPwd;

                    // First the Tablespace sizes.
                    ulong selralinBlobSize = DatabaseUtils.GetTableSpaceSize(curUser, curPass, "WATBLOB");
                    ulong selralinDataSize = DatabaseUtils.GetTableSpaceSize(curUser, curPass, "WATDATA");
                    ulong selralinIndxSize = DatabaseUtils.GetTableSpaceSize(curUser, curPass, "WATINDEX");
                    ulong selralinStreamBlobSize = DatabaseUtils.GetTableSpaceSize(curUser, curPass, "WATSTREAMBLOB");
                    // This is a plain ulong sum of the four sizes; for example, 2, 3, 1 and 4 GB
                    // give a Total of 10 GB before formatting.
                    var totalSize = selralinBlobSize + selralinDataSize + selralinIndxSize + selralinStreamBlobSize;

                    // ElapsedTime is stored in ticks and covers the four tablespace queries,
                    // because startTime was taken before them.
                    var metric = new Metric
                    {
                        LogArea = "Database",
                        SubArea = string.Empty,
                        Name = KDepDbMetricName,
                        Success = true,
                        ElapsedTime = (DateTime.Now - startTime).Ticks,
                        Value = StringFormatter.FormatSizeString(totalSize),
                        Comment = "",
                    };
                    var insRegistrar = new InstallationRegistrar();
                    // The age is a TimeSpan since the registrar's recorded install time.
                    // ToString("F0") rounds it, so 23.6 days shows as "24 days".
                    var ageInDays = SelralinDateTime.Now - insRegistrar.DbInstallDttm;
                    metric.AddDatum("DbAge", ageInDays.TotalDays.ToString("F0") + " days");           // example: "23 days"
                    metric.AddDatum("SelralinBlob", StringFormatter.FormatSizeString(selralinBlobSize));
                    metric.AddDatum("SelralinData", StringFormatter.FormatSizeString(selralinDataSize));
                    metric.AddDatum("SelralinIndex", StringFormatter.FormatSizeString(selralinIndxSize));
                    metric.AddDatum("SelralinStreamBlob", StringFormatter.FormatSizeString(selralinStreamBlobSize));
                    metric.AddDatum("Total", StringFormatter.FormatSizeString(totalSize));

                    // Report all the same bits of information in a "raw" format- no formatting- (so the datawarehouse report doesn't need to decode)
                    metric.AddDatum("Raw_DbAgeMins", ageInDays.TotalMinutes.ToString("F0"));
                    // Raw values are the unformatted ulong sizes. Raw_DbAgeMins rounds the same
                    // way, so 1.5 days gives 2160.
                    metric.AddDatum("Raw_SelralinBlob", selralinBlobSize);
                    metric.AddDatum("Raw_SelralinData", selralinDataSize);
                    metric.AddDatum("Raw_SelralinIndex", selralinIndxSize);
                    metric.AddDatum("Raw_SelralinStreamBlob", selralinStreamBlobSize);
                    metric.AddDatum("Raw_Total", totalSize);

                    // The Comment repeats the formatted figures as an indented block.
                    // GatherUsageNumbers writes it to the file, and it is also logged here.
                    var reportStr =
                        "Tablespace Sizes:\r\n" +
                        "    AGE={0} days\r\n" +
                        "    WATBLOB={1}\r\n" +
                        "    WATDATA={2}\r\n" +
                        "    WATINDEX={3}\r\n" +
                        "    WATSTREAMBLOB={4}\r\n" +
                        "    TOTAL={5}";
                    var comment = String.Format(reportStr,
                        ageInDays.TotalDays.ToString("F0"),
                        StringFormatter.FormatSizeString(selralinBlobSize),
                        StringFormatter.FormatSizeString(selralinDataSize),
                        StringFormatter.FormatSizeString(selralinIndxSize),
                        StringFormatter.FormatSizeString(selralinStreamBlobSize),
                        StringFormatter.FormatSizeString(totalSize));
                    metric.Comment = comment;
                    Logger.Info(comment);

                    return metric;
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to report installation results: {0}", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Runs both count queries and sums the base-type counts into Total and Value. It then adds
        /// each base type under its own name and each category with a "cat_" prefix, so the two key
        /// sets cannot collide. There is no try/catch here, so a query error or an unparsable count
        /// reaches the caller.
        /// </summary>
        private Metric GetContentItemCountMetric()
        {
            using (new LogFun())
            {
                var startTime = DateTime.Now;

                // query Oracle
                var dbContentItemCountByBaseType = LoadConItemCountByBaseType();
                var dbContentItemCountByCategory = LoadConItemsCountByCategory();

                var metric = new Metric
                {
                    LogArea = "Content",
                    SubArea = string.Empty,
                    Name = KDepContentItemMetricName,
                    Success = true,
                    ElapsedTime = (DateTime.Now - startTime).Ticks,
                    Comment = "",
                };

                // The total comes from the base-type rows only, because both queries count the
                // same joined con_item rows and adding the categories would count every item
                // twice. Example: rows A=3 and B=5 give Total 8 and Value "8".
                uint totalContentItemCount = 0;
                foreach (var contItemCountByBaseType in dbContentItemCountByBaseType)
                {
                    totalContentItemCount += uint.Parse(contItemCountByBaseType["count"]);
                }
                metric.AddDatum("Total", totalContentItemCount);
                metric.Value = totalContentItemCount.ToString("D");
                Logger.Info("Total Content Items: {0}", totalContentItemCount);

                // report each to the Metric
                foreach (var catResult in dbContentItemCountByBaseType)
                {
                    metric.AddDatum(catResult["basetype"], catResult["count"]);
                }
                foreach (var catResult in dbContentItemCountByCategory)
                {
                    metric.AddDatum("cat_" + catResult["baseCategory"], catResult["count"]);
                }

                // Categories are listed first and base types second, each as indented name=count
                // lines.
                var comment = @"ContentItems By Category: " + "\r\n";
                foreach (var catResult in dbContentItemCountByCategory)
                {
                    comment += string.Format("    {0}={1}\r\n", catResult["baseCategory"], catResult["count"]);
                }
                comment += "\r\nContentItems By BaseType: " + "\r\n";
                foreach (var BCResult in dbContentItemCountByBaseType)
                {
                    comment += string.Format("    {0}={1}\r\n", BCResult["basetype"], BCResult["count"]);
                }
                metric.Comment = comment;
                return metric;
            }
        }

        /// <summary>
        /// Runs a single query and makes one pass that both adds each base type's count as a datum
        /// and adds it to the total; for example, rows A=2 and B=7 give Total 9 and Value "9". Only
        /// streams stored in the database are counted.
        /// </summary>
        private Metric GetStreamCountMetric()
        {
            using (new LogFun())
            {
                var startTime = DateTime.Now;

                // query Oracle
                var dbStreamCountByBaseType = LoadStreamCountByBaseType();
                var metric = new Metric
                {
                    LogArea = "Content",
                    SubArea = string.Empty,
                    Name = KDepStreamMetricName,
                    Success = true,
                    ElapsedTime = (DateTime.Now - startTime).Ticks,
                    Comment = "",
                };

                // load the totals for each type
                uint totalStreamCount = 0;
                foreach (var contResult in dbStreamCountByBaseType)
                {
                    metric.AddDatum(contResult["basetype"], contResult["count"]);
                    totalStreamCount += uint.Parse(contResult["count"]);
                }
                metric.AddDatum("Total", totalStreamCount);
                metric.Value = totalStreamCount.ToString("D");
                Logger.Info("Total Streams: {0}", totalStreamCount);

                // Report the information.
                // Distribution of data.
                var comment = "Streams by Category: " + "\r\n";        // category is the same as type.
                foreach (var subResult in dbStreamCountByBaseType)
                {
                    comment += string.Format("    {0}={1}\r\n", subResult["basetype"], subResult["count"]);
                }

                metric.Comment = comment;
                return metric;
            }
        }
    }
}
