/*
 * Shows the lines of a log file and keeps adding lines as the file grows. Refresh picks a file (by
 * default the configurator log for the current weekday), reads its non-blank lines into a new
 * FileContent, and leaves its StreamReader at the end of what it read. It then starts a
 * FileSystemWatcher whose Changed events run watch_Changed, which reads on from that position and
 * passes each new line to ThreadSafe_AddLine so the add happens on the UI dispatcher thread. The
 * sr and watch fields are the state that Refresh and the event handler share.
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
    public class LogsConfig : ViewModelBase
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
        /// Kept open after Refresh so that watch_Changed carries on from the last line read. Each
        /// successful Refresh replaces it with a reader on the newly chosen file.
        /// </summary>
        private StreamReader sr;
        private FileSystemWatcher watch;
        #endregion

        #region constructor
        /// <summary>
        /// Initializes a new instance of the LogsConfig class.
        /// </summary>
        public LogsConfig()
        {
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
            }
            else
            {
                // Code runs "for real": Connect to service, etc...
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
                                                  "omsip2lyncconfigurator");
                // DayOfWeek numbers Sunday as 0, so Sunday is mapped to 7 and the names run .1. to
                // .7. from Monday to Sunday. On a Wednesday the default is
                // AppLogPath\omsip2lyncconfigurator.3.log.
                if ((int) DateTime.Now.DayOfWeek == 0)
                {
                    filename += ".7.";
                }
                else
                {
                    filename += ".";
                    filename += ((int) DateTime.Now.DayOfWeek);
                    filename += ".";
                }
                filename += "log";
            }
            // If the file is missing, FileContent and the reader keep their old values and no
            // watcher is started.
            if (File.Exists(filename) == false)
            {
                return;
            }

            // Bug in Workflow, another call can set it to null again before end
            FileContent = new ObservableCollection<string>();

            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            sr = new StreamReader(fs);
            string s = sr.ReadLine();

            while (s != null)
            {
                // Blank and whitespace-only lines are left out of the first load.
                if (string.IsNullOrWhiteSpace(s) == false)
                {
                    FileContent.Add(s);
                }

                s = sr.ReadLine();
            }

            //get file watcher
            watch = new FileSystemWatcher(Helpers.Settings.Default.AppLogPath, "*.log");
            // The watcher covers every .log file in AppLogPath, not only the file that was read,
            // so a change to any of them triggers a read from this reader.
            watch.Changed += watch_Changed;
            watch.EnableRaisingEvents = true;
        }
        #endregion

        #region logfilewatcher

        private delegate void delAddLine(string line);
        /// <summary>
        /// FileSystemWatcher raises its events on a worker thread, while FileContent is bound to
        /// the UI. This method moves each add onto DispatcherHelper.UIDispatcher, which MvvmLight
        /// sets when DispatcherHelper.Initialize runs.
        /// </summary>
        private void ThreadSafe_AddLine(string line)
        {
            if (DispatcherHelper.UIDispatcher.Thread == Thread.CurrentThread)
            {
                FileContent.Add(line);
            }
            else
            {
                // Invoke blocks until the UI thread has run this same method. On that thread the
                // check passes and the line is added, so lines arrive in the order they were read.
                DispatcherHelper.UIDispatcher.Invoke(new delAddLine(ThreadSafe_AddLine), line);
            }
        }


        private void watch_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Unlike the first load in Refresh, blank lines are added here as well. Any
                // exception ends this pass without a message, and the next Changed event reads
                // from wherever the reader stopped.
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
