/*
 * Works the same way as LogsConfig, but for the service log, whose default name starts with
 * omsip2lync. Refresh resolves a file name, fills a new FileContent with the file's non-blank
 * lines, and keeps the StreamReader open at that point. It then starts a FileSystemWatcher. Its
 * Changed handler reads any lines added since then and marshals each one to the UI thread through
 * ThreadSafe_AddLine. Refresh has to run first, because it assigns the reader that the handler
 * reads from.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    public class LogsService : ViewModelBase
    {
        #region consts
        /// <summary>
        /// The <see cref="FileContent" /> property's name.
        /// </summary>
        public const string FileContentPropertyName = "FileContent";
        #endregion

        #region privatevars
        private ObservableCollection<string> _fileContent;
        /// <summary>
        /// Shared between Refresh, which creates it, and watch_Changed, which reads on from its
        /// current position.
        /// </summary>
        private StreamReader sr;
        private FileSystemWatcher watch;
        #endregion

        #region constructor
        /// <summary>
        /// Initializes a new instance of the LogsService class.
        /// </summary>
        public LogsService()
        {
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
            }
        }
        #endregion

        #region baseclass
        public override void Cleanup()
        {
            base.Cleanup();
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets the lines of the log file.
        /// </summary>
        public ObservableCollection<string> FileContent
        {
            get
            {
                return _fileContent;
            }

            set
            {
                if (_fileContent == value)
                {
                    return;
                }

                _fileContent = value;
                RaisePropertyChanged(FileContentPropertyName);
            }
        }
        #endregion

        #region methods
        public void Refresh(string filename)
        {
            if (String.IsNullOrWhiteSpace(filename))
            {
                filename = System.IO.Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppLogPath,
                                                  "omsip2lync");
                // Sunday (DayOfWeek value 0) becomes 7, and other days keep their numbers 1 to 6.
                // On a Friday the default is AppLogPath\omsip2lync.5.log.
                if ((int)DateTime.Now.DayOfWeek == 0)
                {
                    filename += ".7.";
                }
                else
                {
                    filename += ".";
                    filename += ((int)DateTime.Now.DayOfWeek);
                    filename += ".";
                }
                filename += "log";
            }
            // If the file does not exist, nothing changes: the old list, reader and watcher all
            // stay as they were.
            if (File.Exists(filename) == false)
            {
                return;
            }

            // Bug in Workflow, another call can set it to null again before end
            FileContent = new ObservableCollection<string>();

            // The reader is kept open (as in LogsConfig) so watch_Changed can carry on from the
            // last line read.
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            sr = new StreamReader(fs);
            string s = sr.ReadLine();
            while (s != null)
            {
                // Whitespace-only lines are not added during this first load.
                if (string.IsNullOrWhiteSpace(s) == false)
                {
                    FileContent.Add(s);
                }

                s = sr.ReadLine();
            }
            //get file watcher
            watch = new FileSystemWatcher(Helpers.Settings.Default.AppLogPath, "*.log");
            // The filter matches every .log file in AppLogPath, so changes to other logs there
            // also cause a read from this file's reader.
            watch.Changed += watch_Changed;
            watch.EnableRaisingEvents = true;
        }
        #endregion

        #region logfilewatcher

        private delegate void delAddLine(string line);
        /// <summary>
        /// The watcher's callbacks run off the UI thread. An ObservableCollection bound to WPF
        /// controls has to be changed on the dispatcher thread, so any other thread hands the line
        /// to the UI dispatcher.
        /// </summary>
        private void ThreadSafe_AddLine(string line)
        {
            if (DispatcherHelper.UIDispatcher.Thread == Thread.CurrentThread)
            {
                FileContent.Add(line);
            }
            else
            {
                // Invoke is synchronous and runs this method again on the UI thread, where the
                // line is added directly. The watcher thread waits for that before it reads the
                // next line.
                DispatcherHelper.UIDispatcher.Invoke(new delAddLine(ThreadSafe_AddLine), line);
            }
        }


        /// <summary>
        /// Reads until ReadLine returns null, meaning the end of what has been written so far. The
        /// next change event picks up from there. Blank lines are added here, and exceptions are
        /// dropped silently.
        /// </summary>
        private void watch_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                string s = sr.ReadLine();

                while (s != null)
                {
                    ThreadSafe_AddLine(s);
                    s = sr.ReadLine();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion


    }
}
