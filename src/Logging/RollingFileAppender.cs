/*
 * Extends the log4net RollingFileAppender so that each time it opens a log file it deletes files
 * in that file's directory last written more than MaxDaysRollBackups days ago.
 */
using System;
using System.IO;

namespace Calmefen.Common.Logging
{
    public class RollingFileAppender : log4net.Appender.RollingFileAppender
    {
        private DateTime m_Date = DateTime.MinValue;

        private string m_logDir;
        /// <summary>
        /// Zero or less turns deletion off; fractions are allowed, so 0.5 means 12 hours.
        /// </summary>
        private double m_maxDaysRollBackups;
        public double MaxDaysRollBackups
        {
            get { return m_maxDaysRollBackups; }
            set { m_maxDaysRollBackups = value; }
        }

        public override string File
        {
            get { return base.File; }
            set
            {
                base.File = value;
                // Every file in this directory is a candidate for deletion, not only this
                // appender's logs.
                m_logDir = System.IO.Path.GetDirectoryName(base.File);
            }
        }

        #region Construction/Destructions

        public RollingFileAppender()
            : base()
        {
        }
        #endregion

        protected override void OpenFile(string fileName, bool append)
        {
            base.OpenFile(fileName, append);

            //compare date.
            DoDelete();
        }

        private void DoDelete()
        {
            // Any exception while listing or deleting is swallowed, so the file already opened by
            // the base class stays usable.
            try
            {
                m_Date = DateTime.Now;
                
                if (m_maxDaysRollBackups > 0
                    && m_logDir != null && m_logDir.Length > 0)
                {
                    string[] files = Directory.GetFiles(m_logDir);
                    if (files != null)
                    {
                        foreach (string file in files)
						{
							DateTime dt = System.IO.File.GetLastWriteTime(file);
							// With 7 days, a file last written 8 days before now is deleted and
							// one written 6 days before is kept.
							if (m_Date > dt.AddDays(m_maxDaysRollBackups))
							{
								base.DeleteFile(file);
							}
						}
                    }
                }

            }
            catch (Exception)
            {
            }

        }
    }
}
