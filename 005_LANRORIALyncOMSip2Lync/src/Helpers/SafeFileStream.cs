using System;
using System.IO;
using System.Threading;


namespace LANRORIA.Lync.OMSip2Lync.Helpers
{
    /// <summary>
    /// A FileStream that is opened only on TryOpen, which keeps trying while another process holds
    /// the file locked (the service and the configurator both read and write the settings files).
    /// </summary>
    public class SafeFileStream : IDisposable
    {
        private readonly string m_sPath;
        private readonly FileMode m_fileMode;
        private readonly FileAccess m_fileAccess;
        private readonly FileShare m_fileShare;
        private FileStream m_stream;

        public SafeFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            m_sPath = path;
            m_fileMode = mode;
            m_fileAccess = access;
            m_fileShare = share;
        }

        /// <summary>
        /// The opened stream; null until TryOpen has succeeded.
        /// </summary>
        public Stream UnderlyingStream
        {
            get { return m_stream; }
        }

        /// <summary>
        /// Opens the file, retrying while it is locked, until the timeout has passed. A missing
        /// file or folder is no lock and throws at once.
        /// </summary>
        public bool TryOpen(TimeSpan timeout)
        {
            DateTime dtEnd = DateTime.Now + timeout;
            while (true)
            {
                try
                {
                    m_stream = new FileStream(m_sPath, m_fileMode, m_fileAccess, m_fileShare);
                    return true;
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (DirectoryNotFoundException)
                {
                    throw;
                }
                catch (IOException)
                {
                    if (DateTime.Now >= dtEnd)
                        return false;
                    Thread.Sleep(100);
                }
            }
        }

        public void Close()
        {
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
