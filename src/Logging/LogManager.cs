/*
 * Keeps a process-wide registry of log4net loggers, each created with its own date-rolling file
 * appender named after the logger. GetNewLogger registers loggers under unique names, and
 * GetLogger returns a registered logger or falls back to log4net. SetMaxDaysRollBackups finds the
 * appender again through that shared name. Every public path runs _configure under the registry
 * lock, so the basic log4net configuration happens once, before any logger is handed out.
 */
using System.Collections.Generic;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using log4net.Layout;

namespace Calmefen.Common.Logging
{
    public class LogManager
    {
        /// <summary>
        /// Read and set only while m_List is locked, because _configure is only called inside those
        /// locks.
        /// </summary>
        private static bool m_IsConfigured = false;
        private static Dictionary<string, log4net.ILog> m_List= new Dictionary<string,log4net.ILog>();

        private static void _configure()
        {
            if(!m_IsConfigured)
            {
                m_IsConfigured = true;
                log4net.Config.BasicConfigurator.Configure();
            }
        }

        /// <summary>
        /// Name clashes are settled by appending a counter: if "Plc" and "Plc1" are taken, the new
        /// logger becomes "Plc2". The returned logger's name can therefore differ from the name
        /// requested.
        /// </summary>
        public static ILog GetNewLogger(string name, string directoryName, string fileNameWitoutExt, bool isHourly = true, double maxDays=30.0)
        {
            lock (m_List)
            {
                _configure();

                var newName = name;
                var i = 0;
                while (m_List.ContainsKey(newName))
                {
                    newName = name + (++i).ToString();
                }


                // The path ends in an underscore because StaticLogFileName is false, so log4net
                // appends the date pattern to it for each file.
                var fileAppender = GetNewFileAppender(newName, System.IO.Path.Combine(directoryName, fileNameWitoutExt) + "_", isHourly, maxDays);
                var logger = log4net.LogManager.GetLogger(newName);

                ((log4net.Repository.Hierarchy.Logger)logger.Logger).AddAppender(fileAppender);

                m_List.Add(newName, logger);

                return logger;
            }
        }


        public static ILog GetLogger(string name)
        {

            lock (m_List)
            {
                _configure();
                if (m_List.ContainsKey(name))
                {
                    return m_List[name];
                }
                else
                {

                    // An unregistered name gets a plain log4net logger that is neither stored here
                    // nor given a file appender.
                    return log4net.LogManager.GetLogger(name);
                }
            }
        }

        public static void SetMaxDaysRollBackups(string name, double days)
        {
            var logger = GetLogger(name).Logger as log4net.Repository.Hierarchy.Logger;
            if (logger == null) return;

            // Works because GetNewFileAppender names each appender after its logger. Loggers not
            // made by GetNewLogger have no such appender and are left unchanged.
            var appender = logger.GetAppender(logger.Name);
            if (appender is RollingFileAppender)
            {
                ((RollingFileAppender)appender).MaxDaysRollBackups = days;
            }
        }

        private static RollingFileAppender GetNewFileAppender(string name, string filePath, bool isHourly, double maxDays)
        {
            var rollingFileAppender = new RollingFileAppender();
            rollingFileAppender.Name = name;
            rollingFileAppender.File = filePath;
            // Hourly mode adds the hour to the pattern, so a new file starts each hour instead of
            // each day; 'Log' is a quoted literal suffix.
            rollingFileAppender.DatePattern = isHourly ? "yyyy-MM-dd_HH.'Log'" : "yyyy-MM-dd.'Log'";
            rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Date;
            rollingFileAppender.MaxDaysRollBackups = maxDays;
            rollingFileAppender.AppendToFile = true;
            rollingFileAppender.StaticLogFileName = false;

            var patternLayout = new PatternLayout("%d{MM-dd HH:mm:ss.fff} %-5p %m%n");
            rollingFileAppender.Layout = patternLayout;

            // log4net applies the appender settings only when ActivateOptions runs, so this call
            // must follow all the assignments above.
            rollingFileAppender.ActivateOptions();


            return rollingFileAppender;
        }

    }
}
