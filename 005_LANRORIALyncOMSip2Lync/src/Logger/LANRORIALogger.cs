using System;
using System.IO;
using System.Reflection;

namespace LANRORIA.Logger
{
    /// <summary>
    /// Writes one log file per weekday, &lt;logDir&gt;/&lt;baseName&gt;.&lt;1..7&gt;.log with Sunday
    /// as 7, so a week of logs is kept; a file from an earlier week is started afresh.
    /// </summary>
    public class LANRORIALogger : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly Assembly m_assembly;
        private readonly string m_sLogDir;
        private readonly string m_sBaseName;
        private StreamWriter m_writer;
        private DateTime m_dtFileDate;

        /// <summary>
        /// The program's assembly, named in the first line of each file.
        /// </summary>
        public static Assembly ExecutingAssembly
        {
            get { return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); }
        }

        public LANRORIALogger(Assembly assembly, string logDir, string baseName)
        {
            m_assembly = assembly;
            m_sLogDir = logDir;
            m_sBaseName = baseName;
        }

        /// <summary>
        /// The file written today.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                int iDay = (int)DateTime.Now.DayOfWeek;
                return Path.Combine(m_sLogDir, m_sBaseName + "." + (iDay == 0 ? 7 : iDay) + ".log");
            }
        }

        /// <summary>
        /// Writes a time-stamped line; an exception is written with its stack trace.
        /// </summary>
        public void WriteOutput(object output)
        {
            lock (m_lock)
            {
                if (m_writer == null || m_dtFileDate != DateTime.Today)
                {
                    Open();
                }
                m_writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + (output == null ? "" : output.ToString()));
            }
        }

        private void Open()
        {
            if (m_writer != null)
            {
                m_writer.Dispose();
            }
            Directory.CreateDirectory(m_sLogDir);
            string sPath = LogFilePath;
            // a file of the same weekday from an earlier week is overwritten
            bool bAppend = File.Exists(sPath) && File.GetLastWriteTime(sPath).Date == DateTime.Today;
            var fs = new FileStream(sPath, bAppend ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            m_writer = new StreamWriter(fs) { AutoFlush = true };
            m_dtFileDate = DateTime.Today;
            if (m_assembly != null)
            {
                m_writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + m_assembly.GetName().Name + " " + m_assembly.GetName().Version);
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_writer != null)
                {
                    m_writer.Dispose();
                    m_writer = null;
                }
            }
        }
    }
}
