/*
 * Keeps one log4net logger per category, created on first use through LogManager.GetNewLogger and
 * then cached, and forwards each Debug, Info, Warn, Error and Fatal call to the logger for its
 * category. A named category gets its own subdirectory of DirectoryName and a file name equal to
 * its text. A null or blank category shares one logger, created with DirectoryName itself and an
 * empty file name.
 */
using System;
using System.Collections.Generic;
using log4net;
using log4net.Core;
using System.IO;

namespace Calmefen.Common.Logging
{
    public class Logger
    {
        /// <summary>
        /// Keyed by the category object itself, or by "_" for a null or blank category; a string
        /// and an enum value with the same text are separate entries.
        /// </summary>
        private IDictionary<object, log4net.ILog> m_LoggerList;
        
        public string DirectoryName { get; set; }
        public int MaxDays { get; set; }
        /// <summary>
        /// Passed to each new logger together with MaxDays; changing either later does not affect
        /// loggers already cached.
        /// </summary>
        public bool IsHourly { get; set; }

        /// <summary>
        /// DirectoryName stays null here; set it before the first call with a named category, since
        /// Path.Combine throws on a null path.
        /// </summary>
        public Logger()
        {
            MaxDays = 30;
            IsHourly = true;
            m_LoggerList = new Dictionary<object, log4net.ILog>();
        }
        public Logger(IList<object> categoryList)
        {
            MaxDays = 30;
            IsHourly = true;
            // The loggers are made here, before DirectoryName can be set, so they go under "Log"
            // beside the application.
            DirectoryName = "Log";
            m_LoggerList = new Dictionary<object, log4net.ILog>();
            foreach (var c in categoryList)
            {
                GetLogger(c);
            }
        }

        private log4net.ILog GetLogger(object category)
        {
            string dirName;
            string fileName;
            // E.g. category "Comm" with DirectoryName "Log" gives directory Log/Comm (with the
            // platform's separator) and file name "Comm".
            if (category == null || category.ToString().Trim() == "")
            {
                category = "_";
                fileName = "";
                dirName = DirectoryName;
            }
            else
            {
                fileName = category.ToString();
                dirName = Path.Combine(DirectoryName, category.ToString());
            }

            // A repeated category returns the cached logger, so GetNewLogger runs once per key.
            if (m_LoggerList.ContainsKey(category))
            {
                return m_LoggerList[category];
            }
            var newLogger = Calmefen.Common.Logging.LogManager.GetNewLogger(category.ToString(), dirName, fileName, IsHourly, MaxDays);
            m_LoggerList.Add(category, newLogger);
            return newLogger;
        }

        public void Debug(object category, string message)
        {
            GetLogger(category).Debug(message);
        }

        public void Debug(object category, string message, Exception exception)
        {
            GetLogger(category).Debug(message, exception);
        }

        public void Error(object category, string message)
        {
            GetLogger(category).Error(message);
        }

        public void Error(object category, string message, Exception exception)
        {
            GetLogger(category).Error(message, exception);
        }

        public void Fatal(object category, string message)
        {
            GetLogger(category).Fatal(message);
        }

        public void Fatal(object category, string message, Exception exception)
        {
            GetLogger(category).Fatal(message, exception);
        }

        public void Info(object category, string message)
        {
            GetLogger(category).Info(message);
        }

        public void Info(object category, string message, Exception exception)
        {
            GetLogger(category).Info(message, exception);
        }

        public void Warn(object category, string message)
        {
            GetLogger(category).Warn(message);
        }

        public void Warn(object category, string message, Exception exception)
        {
            GetLogger(category).Warn(message, exception);
        }

    }
}
