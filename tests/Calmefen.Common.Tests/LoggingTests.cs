/*
 * Checks Logger's per-category files, LogManager's naming and backup settings,
 * RollingFileAppender's purge of old files when it opens, and LogQueue's background delivery. Log
 * writes land asynchronously, so the tests poll with WaitUntil and read files with sharing
 * allowed. Logger names are registered globally, which is why every name carries a GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Calmefen.Common.Logging;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// FileShare.ReadWrite allows reading a log the appender still holds open for writing.
        /// </summary>
        static string ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                return reader.ReadToEnd();
        }

        [Fact]
        public void Logger_WritesEachCategoryToItsOwnHourlyOrDailyFile()
        {
            var dir = TestUtil.TempDir();
            var hourly = "Hourly" + Guid.NewGuid().ToString("N");
            var daily = "Daily" + Guid.NewGuid().ToString("N");

            var logger = new Logger { DirectoryName = dir };
            logger.Info(hourly, "first message");
            logger.Error(hourly, "failed", new InvalidOperationException("boom"));

            var dailyLogger = new Logger { DirectoryName = dir, IsHourly = false };
            dailyLogger.Warn(daily, "daily message");

            // Each category gets its own folder holding "category_date.Log", with "_HH" added for
            // hourly files and left off for daily ones.
            var hourlyFile = Path.Combine(dir, hourly, hourly + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH") + ".Log");
            var dailyFile = Path.Combine(dir, daily, daily + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".Log");
            TestUtil.WaitUntil(() => File.Exists(hourlyFile) && File.Exists(dailyFile), "log files");

            var text = ReadShared(hourlyFile);
            // A line starts with a timestamp of two-digit fields and milliseconds, then the level
            // padded to five characters and a space: "INFO  ", "ERROR ".
            Assert.Matches(new Regex(@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO  first message", RegexOptions.Multiline), text);
            Assert.Matches(new Regex(@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ERROR failed", RegexOptions.Multiline), text);
            // The exception's type and message are written after the entry.
            Assert.Contains("System.InvalidOperationException: boom", text);
            Assert.Contains("WARN  daily message", ReadShared(dailyFile));
        }

        [Fact]
        public void LoggerWithACategoryList_WritesUnderLogBesideTheApplication()
        {
            var category = "Listed" + Guid.NewGuid().ToString("N");
            // This constructor writes outside the temp area, so the folder is deleted in the
            // finally block.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", category);
            try
            {
                new Logger(new List<object> { category }).Info(category, "listed message");

                var file = Path.Combine(dir, category + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH") + ".Log");
                TestUtil.WaitUntil(() => File.Exists(file), "the listed category's log file");
                Assert.Contains("listed message", ReadShared(file));
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LogManager_MakesTakenNamesUnique()
        {
            var dir = TestUtil.TempDir();
            var name = "Comm" + Guid.NewGuid().ToString("N");

            var first = LogManager.GetNewLogger(name, dir, "a");
            var second = LogManager.GetNewLogger(name, dir, "b");
            var third = LogManager.GetNewLogger(name, dir, "c");

            // A name already taken gets a counter suffix: the second request becomes name+"1" and
            // the third name+"2".
            Assert.Equal(name, first.Logger.Name);
            Assert.Equal(name + "1", second.Logger.Name);
            Assert.Equal(name + "2", third.Logger.Name);
            // GetLogger finds the instance by its suffixed name.
            Assert.Same(second, LogManager.GetLogger(name + "1"));
        }

        [Fact]
        public void SetMaxDaysRollBackups_ReachesTheAppender()
        {
            var name = "Roll" + Guid.NewGuid().ToString("N");
            var log = LogManager.GetNewLogger(name, TestUtil.TempDir(), "r", true, 30);

            LogManager.SetMaxDaysRollBackups(name, 3);

            // The appender shares the logger's name and is reached through the log4net hierarchy
            // logger.
            var appender = ((log4net.Repository.Hierarchy.Logger)log.Logger).GetAppender(name);
            Assert.Equal(3.0, ((RollingFileAppender)appender).MaxDaysRollBackups);
        }

        [Fact]
        public void RollingFileAppender_PurgesFilesOlderThanMaxDaysWhenOpening()
        {
            var dir = TestUtil.TempDir();
            var old = Path.Combine(dir, "old.Log");
            var recent = Path.Combine(dir, "recent.Log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-2));

            // Files older than the 5-day limit are deleted while the logger is being created: the
            // 10-day file goes, the 2-day file stays.
            LogManager.GetNewLogger("Purge" + Guid.NewGuid().ToString("N"), dir, "p", true, 5);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void RollingFileAppender_KeepsEverythingWhenMaxDaysIsZero()
        {
            var dir = TestUtil.TempDir();
            var old = Path.Combine(dir, "old.Log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-100));

            // A limit of 0 turns the purge off, so even a 100-day-old file stays.
            LogManager.GetNewLogger("Keep" + Guid.NewGuid().ToString("N"), dir, "k", true, 0);

            Assert.True(File.Exists(old));
        }

        [Fact]
        public void LogQueue_HandsTimeStampedEntriesToTheirDelegateUntilTerminated()
        {
            var received = new List<Tuple<object, Exception>>();
            // The delegate runs on the queue's own thread, so the list is locked.
            LogQueue.LogFuction function = (obj, ex) => { lock (received) received.Add(Tuple.Create(obj, ex)); };
            var queue = new LogQueue { Logger = LogManager.GetLogger("Queue" + Guid.NewGuid().ToString("N")) };
            queue.Initialize();

            var error = new Exception("x");
            queue.Log(function, "hello", null);
            // An entry without a delegate fails; the entries after it are still handled.
            queue.Log(null, "broken", null);
            queue.Log(function, "with exception", error);
            // The entry with a null delegate is skipped, so two deliveries are expected.
            TestUtil.WaitUntil(() => { lock (received) return received.Count == 2; }, "queued entries");

            // The queue prefixes each message with a timestamp that has four fractional digits,
            // unlike the three that Logger writes.
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{4} hello$", (string)received[0].Item1);
            Assert.EndsWith(" with exception", (string)received[1].Item1);
            Assert.Same(error, received[1].Item2);

            queue.Terminate();
            queue.Log(function, "after stop", null);
            // After Terminate, nothing more is delivered; the pause leaves time for a stray
            // delivery to show up.
            System.Threading.Thread.Sleep(300);
            lock (received) Assert.Equal(2, received.Count);
        }
    }
}
