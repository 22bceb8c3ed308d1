/*
 * Jobs of 010 Talrelor.Lib and 011 Talrelor.Lib.Logging: log entries written through Logger with
 * the text-file sink that a program's .config selects (or the IPC text-file sink, or none),
 * SelralinDateTime's text form in this machine's time zone, and resource strings looked up by
 * "Key,Namespace,BaseName" ids.
 */
using System;
using System.IO;
using System.Threading;
using Talrelor.Lib;
using Talrelor.Lib.Logging;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Logger is static, so the tests that depend on a .config run it in a separate AppDomain,
    /// which starts with fresh static state and reads its own configuration file.
    /// </summary>
    public class LibTests
    {
        /// <summary>
        /// Runs in an AppDomain of its own, whose configuration file is the test's .config, so
        /// that Logger starts from that file as in a program.
        /// </summary>
        private static void WriteEntries()
        {
            // With the level set to Debug, both LibTests entries are expected in the log.
            Logger.Write(LogLevel.Info, "LibTests", "first entry");
            Logger.Write(LogLevel.Debug, "LibTests", "debug entry");
            // The Noise filter excludes Debug entries in that category, so this entry must not be
            // logged.
            Logger.Write(LogLevel.Debug, "Noise", "excluded entry");
            // The Quiet filter has no level, so the exclusion applies to this Info entry as well.
            Logger.Write(LogLevel.Info, "Quiet", "quiet entry");
        }

        [Fact]
        public void LoggerWritesEntriesToTheTextFileTheConfigNames()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LibTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string logFile = Path.Combine(folder, "program.log");
            string configFile = Path.Combine(folder, "program.exe.config");
            // The IgnoreSectionHandler declaration lets the configuration system accept the custom
            // SelralinLogging section without a handler reading it; the appSettings choose the
            // sink, the level, the delimiter and the log file.
            File.WriteAllText(configFile,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" +
                "  <configSections>\n" +
                "    <section name=\"SelralinLogging\" type=\"System.Configuration.IgnoreSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" />\n" +
                "  </configSections>\n" +
                "  <appSettings>\n" +
                "    <add key=\"Talrelor.Lib.Logging.Sink\" value=\"textfile\" />\n" +
                "    <add key=\"Talrelor.Lib.Logging.Level\" value=\"Debug\" />\n" +
                "    <add key=\"Talrelor.Lib.Logging.Delim\" value=\"|\" />\n" +
                "    <add key=\"Talrelor.Lib.Logging.File\" value=\"" + logFile + "\" />\n" +
                "  </appSettings>\n" +
                "  <SelralinLogging>\n" +
                "    <filter level=\"Debug\" category=\"Noise\" restriction=\"Exclude\" />\n" +
                "    <filter category=\"Quiet\" restriction=\"Exclude\" />\n" +
                "  </SelralinLogging>\n" +
                "</configuration>\n");

            // The new domain shares the test's ApplicationBase so that it loads the same
            // assemblies, while ConfigurationFile points it at the config written above.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("LibTests-logging", null, setup);
            try
            {
                // DoCallBack is given a static method, so no instance has to cross into the other
                // domain; the entries are written there.
                domain.DoCallBack(WriteEntries);
            }
            finally
            {
                // The domain is unloaded in finally, so it goes away even if the callback throws.
                AppDomain.Unload(domain);
            }

            string text;
            // FileShare.ReadWrite allows the read even if a writer in this process still holds the
            // file open.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            // The folder is deleted before the assertions, so a failing assertion leaves nothing
            // behind.
            Directory.Delete(folder, true);
            // The asserted text shows the category and then the level, each bounded by the "|"
            // delimiter from the config.
            Assert.Contains("|LibTests|Info|", text);
            Assert.Contains("first entry", text);
            Assert.Contains("debug entry", text);
            Assert.DoesNotContain("excluded entry", text);
            Assert.DoesNotContain("quiet entry", text);
        }

        [Fact]
        public void IpcTextFileSinkWritesToItsOwnFileWhileAnotherOneIsOpen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LibTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string id = Guid.NewGuid().ToString("N");
            string firstLog = Path.Combine(folder, "first" + id + ".log");
            string secondLog = Path.Combine(folder, "second" + id + ".log");

            // Both sinks stay open together, with file names that share one id, and only the
            // second one is written to.
            using (var first = new IpcTextFileSink(firstLog, null))
            using (var second = new IpcTextFileSink(secondLog, null))
            {
                second.WriteLine(new LogEntry(LogLevel.Info, "LibTests", "second sink entry"));
            }

            string text;
            using (var reader = new StreamReader(new FileStream(secondLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            Directory.Delete(folder, true);
            Assert.Contains("second sink entry", text);
        }

        private static void SetLevel()
        {
            // Logger.Set applies the settings from a dictionary instead of a configuration file.
            Logger.Set(new System.Collections.Generic.Dictionary<string, string> { { "Talrelor.Lib.Logging.Level", "Debug" } });
        }

        [Fact]
        public void LoggerSetRunsWhenTheProgramHasNoConfigFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LibTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The configuration file named here is never created, so the domain starts with no
            // config.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(folder, "program.exe.config") };
            AppDomain domain = AppDomain.CreateDomain("LibTests-noconfig", null, setup);
            Exception error;
            try
            {
                // Record.Exception catches any exception that comes back out of DoCallBack; a null
                // result means Set ran without error.
                error = Record.Exception(() => domain.DoCallBack(SetLevel));
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
            Assert.Null(error);
        }

        [Fact]
        public void FileWatcherReportsTheSameChangeAgainAfterMoreThanASecond()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LibTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "watched.config");
            File.WriteAllText(file, "0");
            bool secondReported;
            using (var reported = new SemaphoreSlim(0))
            using (var watcher = new FileWatcher(folder, "*.config"))
            {
                // Each reported change releases the semaphore once, so its count is the number of
                // events raised.
                watcher.Changed += (sender, e) => reported.Release();
                watcher.EnableRaisingEvents = true;
                File.WriteAllText(file, "1");
                // The first write must be reported within 5 seconds.
                Assert.True(reported.Wait(5000));
                // The wait of 1030 ms puts the second write just more than a second after the
                // first, the gap the test name calls for.
                Thread.Sleep(1030);
                // Extra events from the first write are drained here, so that only a report of the
                // second write can satisfy the next wait.
                while (reported.Wait(0)) { }
                File.WriteAllText(file, "2");
                secondReported = reported.Wait(2000);
            }
            Directory.Delete(folder, true);
            Assert.True(secondReported);
        }

        [Fact]
        public void SelralinDateTimeRoundTripsThroughItsTextInTheLocalZone()
        {
            SelralinDateTime now = SelralinDateTime.Now;
            string text = now.ToString();

            SelralinDateTime back = SelralinDateTime.FromString(text);

            // Both the value and its text must survive the round trip unchanged.
            Assert.Equal(now, back);
            Assert.Equal(text, back.ToString());
        }

        [Fact]
        public void TranslatorReadsResourceOfKeyAssemblyBaseNameId()
        {
            string text = new Translator().GetString("VerifyFiles_FileNotFound,Talrelor.Deployment.Resources,Resources");

            // The value must match the generated resource property and must not be empty.
            Assert.Equal(Talrelor.Deployment.Resources.Resources.VerifyFiles_FileNotFound, text);
            Assert.False(string.IsNullOrEmpty(text));
        }

        [Fact]
        public void FormatDateOnlyKeepsTheCultureWhenAskedForAnUnknownOne()
        {
            // The test changes the translator's culture, so it runs inside CultureInfoSwap, which
            // restores the thread's cultures afterwards.
            CultureInfoSwap(() =>
            {
                Translator.SetCulture("en-US");
                var date = new SelralinDateTime(new DateTime(2026, 3, 9, 10, 0, 0, DateTimeKind.Utc));

                string text = date.FormatDateOnly(new SelralinDateTime.FormatPolicy(true, true, false), "xx-NOPE");

                Assert.Equal("Mon, Mar 9, 2026", text);
                // The unknown culture name only affects this one call; the translator's culture is
                // still en-US afterwards.
                Assert.Equal("en-US", Translator.CurrentCultureName);
            });
        }

        [Fact]
        public void XPointerOfTheSecondSameNamedSiblingLeadsBackToIt()
        {
            var document = new System.Xml.XPath.XPathDocument(new StringReader("<r><c>first</c><d/><c>second</c></r>"));
            // The d element between the two c elements checks that the pointer counts same-named
            // siblings only.
            var navigator = document.CreateNavigator().SelectSingleNode("/r/c[2]");

            string pointer = Talrelor.Lib.Xml.XPointer.GetPointer(navigator, false);
            // The pointer is resolved from a new navigator at the root, so it must lead to the
            // node by itself.
            var found = Talrelor.Lib.Xml.XPointer.SelectSingleNode(document.CreateNavigator(), pointer, new System.Xml.XmlNamespaceManager(new System.Xml.NameTable()));

            Assert.Equal("second", found.Value);
        }

        [Fact]
        public void XmlAccessorReadsElementsOfADocumentThatStartsWithAComment()
        {
            // The document opens with a comment, so its root element is not the first node.
            var xml = new Talrelor.Lib.Xml.XmlAccessor("<!-- saved by setup --><package><name>Core</name></package>", false);

            Assert.Equal("Core", xml["name"]);
        }

        [Fact]
        public void FormatTZOnlyShowsTheOffsetOfTheValuesOwnZone()
        {
            // On 15 January, Auckland observes daylight saving time at UTC+13, which is the offset
            // the assertion expects.
            var date = new SelralinDateTime(2026, 1, 15, 12, 0, 0, "PACIFIC/AUCKLAND");

            string text = date.FormatTZOnly(new SelralinDateTime.FormatPolicy(false, true, false, true));

            Assert.EndsWith(" (+13:00)", text);
        }

        /// <summary>Runs the action and puts the thread's cultures back afterwards.</summary>
        private static void CultureInfoSwap(Action action)
        {
            // Both cultures are saved before the action runs, because the action may change either
            // one.
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try { action(); }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }
    }
}
