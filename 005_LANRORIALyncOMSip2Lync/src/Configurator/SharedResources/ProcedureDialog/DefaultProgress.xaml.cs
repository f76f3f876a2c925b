/*
 * Code-behind for a progress page that simulates a running procedure. startProcedure launches a
 * background thread that raises a counter to 100, one step every half second, and pushes each
 * value onto the progress bar through the control's Dispatcher. When the count ends, or the loop
 * throws, the thread has the UI thread run every delegate in ProcedureCompleteDelegates in list
 * order. cancelProcedure waits two seconds and then aborts that thread. Headline, Message and
 * KeyText raise PropertyChanged when set to a new value, so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

using System.Windows;
using System.Windows.Threading;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    /// <summary>
    /// Interaction logic for DefaultProgress.xaml
    /// </summary>
    public partial class DefaultProgress : UserControl, IProcedureProcessComponent, INotifyPropertyChanged
    {
        public string Headline
        {
            get { return m_headline; }
            set
            {
                if (m_headline != value)
                {
                    m_headline = value;
                    this.OnPropertyChanged("Headline");
                }
            }
        }
        public string Message
        {
            get { return m_message; }
            set
            {
                if (m_message != value)
                {
                    m_message = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Same pattern as the other pages: the event is copied to a local so a handler removed
        /// between the check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        private string m_headline = "Progress";
        private string m_message = "This is the default progress for the ProcedureDialog; it's not very interesting as you can see. More useful versions of this should indicate the process of the procedure and optionally should also include the procees of the relevant sub tasks. An annimation indicating the procedure is still running would be beneficial for procedures where the progress does not move for a long time.";

        /// <summary>
        /// Callbacks are run on the UI thread once the loop ends; ProcedureCompleteDelegates hands
        /// out this same list, so handlers should be added before startProcedure.
        /// </summary>
        private List<ProcedureCompleteDelegate> procedureCompleteDelegates = new List<ProcedureCompleteDelegate>();

        private delegate void RefreshDelegate();

        public DefaultProgress()
        {
            this.InitializeComponent();
        }
        #region Private Members


        #region Private Members
        string m_keyText = "Progress";
        #endregion
        #endregion

        /// <summary>
        /// Written by the worker thread and read by updateProgress on the UI thread; it is never
        /// reset, so a second start after a full run skips the loop and finishes at once.
        /// </summary>
        private int counter;
        private System.Threading.Thread t;
        private void updateProgressLoop()
        {
            try
            {
                // Starting from 0, this takes 100 ticks of 500 ms, about 50 seconds, with the bar
                // set to 1, 2, ... up to 100.
                while (counter < 100)
                {
                    counter++;
                    // Invoke blocks until the UI thread has set the bar, because WPF controls may
                    // only be touched from the thread that owns them.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
                    try
                    {
                        Thread.Sleep(500);
                    }
                    catch (Exception)
                    {
                    }
                }
                // The loop already ends at 100; this refresh repeats the final value so the bar
                // shows it before the completion delegates run.
                counter = 100;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateFinished));
            }
            catch (Exception)
            {
                // Any failure of the loop still runs the completion delegates, including an abort
                // from cancelProcedure on .NET Framework, where ThreadAbortException is re-raised
                // past the inner catch and reaches this one.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateFinished));
            }
        }

        private void updateProgress()
        {
            progressBar.Value = counter;
        }

        private void updateFinished()
        {
            // Indexing up to Count runs the delegates in the order they were added, on the UI
            // thread through the Invoke calls above.
            for (int i = 0; i < procedureCompleteDelegates.Count; i++)
            {
                procedureCompleteDelegates[i]();
            }
        }

        public List<ProcedureCompleteDelegate> ProcedureCompleteDelegates
        {
            get
            {
                return procedureCompleteDelegates;
            }
        }


        public void startProcedure()
        {
            // Each call creates a new thread and replaces t, so cancelProcedure aborts only the
            // latest one.
            t = new System.Threading.Thread(new ThreadStart(updateProgressLoop));
            t.Name = "Default Master Progress Thread";
            t.Start();
        }


        public bool cancelProcedure()
        {
            try
            {
                // Waits two seconds on the calling thread before aborting; if called from the UI
                // thread, it blocks that thread for the whole time.
                Thread.Sleep(2000);
            }
            catch (Exception)
            {
            }
            try
            {
                // If startProcedure was never called, t is null and the resulting exception makes
                // this return false, as does any exception thrown by Abort itself.
                t.Abort();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public string KeyText
        {
            get { return m_keyText; }
            set
            {
                if (m_keyText != value)
                {
                    m_keyText = value;
                    this.OnPropertyChanged("KeyText");
                }
            }
        }

        /// <summary>
        /// Always true, so ValidationErrorText stays empty.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        public string ValidationErrorText
        {
            get { return ""; }
        }
    }
}
