/*
 * Tracks and controls the OMSip2Lync Windows service. StartServiceQueryThread starts a background
 * thread that calls QueryState once a second and publishes the result through ServiceState, whose
 * change notification updates the bound view. Start, stop and restart go through Control, while
 * install and uninstall run sc.exe through RunSc; both query the state right after acting.
 * ServiceState is therefore written from the polling thread and from the calling thread. Failures
 * inside these calls are logged through Helper.WriteOutput rather than thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// State and control of the Windows service OMSip2Lync (OMSip2Lync.exe beside the
    /// configurator). A thread reads the state once a second while the service page is shown.
    /// </summary>
    public class Service : ViewModelBase
    {
        #region consts
        /// <summary>
        /// This single name is used for the GetServices lookup, for each ServiceController and in
        /// the sc.exe arguments, so all of them address the same service.
        /// </summary>
        public const string ServiceName = "OMSip2Lync";

        /// <summary>
        /// The <see cref="ServiceState" /> property's name.
        /// </summary>
        public const string ServiceStatePropertyName = "ServiceState";

        /// <summary>
        /// ServiceState values, as ServiceStateImageConverter shows them.
        /// </summary>
        public const int StateNotInstalled = 0;
        public const int StateRunning = 1;
        public const int StateStopped = 2;
        public const int StatePending = 3;
        #endregion

        #region privatevars
        private int _serviceState = StateNotInstalled;
        private Thread _queryThread;
        /// <summary>
        /// Volatile so the loop sees a stop set from another thread. The loop checks it once per
        /// pass, so one more query may run after the stop.
        /// </summary>
        private volatile bool _bQuery;
        #endregion

        #region properties
        /// <summary>
        /// 0 not installed, 1 running, 2 stopped, 3 starting, stopping or paused.
        /// </summary>
        public int ServiceState
        {
            get
            {
                return _serviceState;
            }

            set
            {
                if (_serviceState == value)
                {
                    return;
                }

                _serviceState = value;
                RaisePropertyChanged(ServiceStatePropertyName);
            }
        }
        #endregion

        #region methods
        public void StartServiceQueryThread()
        {
            // A second call while a thread exists starts nothing.
            if (_queryThread != null)
                return;

            _bQuery = true;
            _queryThread = new Thread(QueryLoop);
            _queryThread.IsBackground = true;
            _queryThread.Start();
        }

        public void StopServiceQueryThread()
        {
            _bQuery = false;
            // The thread is not joined; clearing the field lets the next start create a new
            // thread.
            _queryThread = null;
        }

        private void QueryLoop()
        {
            while (_bQuery)
            {
                // Assigned through the property, so a change raises PropertyChanged from this
                // background thread.
                ServiceState = QueryState();
                Thread.Sleep(1000);
            }
        }

        private static int QueryState()
        {
            try
            {
                // Names compare case-insensitively. A service missing from the list is reported as
                // not installed without creating a ServiceController for it.
                if (!ServiceController.GetServices().Any(s => String.Compare(s.ServiceName, ServiceName, true) == 0))
                    return StateNotInstalled;

                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Running:
                            return StateRunning;
                        case ServiceControllerStatus.Stopped:
                            return StateStopped;
                        // StartPending, StopPending, ContinuePending, PausePending and Paused all
                        // land here as state 3.
                        default:
                            return StatePending;
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.WriteOutput(ex);
                // Any failure of the query also shows as not installed.
                return StateNotInstalled;
            }
        }

        /// <summary>
        /// Registers OMSip2Lync.exe from the configurator's folder as an automatically started
        /// service (sc.exe, as administrator).
        /// </summary>
        public void InstallService()
        {
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OMSip2Lync.exe");
            // sc.exe needs the space after "binPath=" and "start=". The path is quoted so that a
            // folder name with spaces stays a single binPath value.
            RunSc("create " + ServiceName + " binPath= \"" + sExe + "\" start= auto");
        }

        public void UninstallService()
        {
            // The service is stopped before sc.exe deletes it. If stopping fails, the failure is
            // logged and the delete still runs.
            StopService();
            RunSc("delete " + ServiceName);
        }

        public void StartService()
        {
            Control(sc =>
            {
                sc.Start();
                // This blocks the caller for up to 30 seconds. A timeout throws, and Control logs
                // it.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            });
        }

        public void StopService()
        {
            Control(sc =>
            {
                // Calling Stop on a stopped service would throw, so it is skipped and only the
                // state is refreshed.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            });
        }

        public void RestartService()
        {
            // Start runs even when the stop failed or timed out.
            StopService();
            StartService();
        }

        /// <summary>
        /// Failures (service missing, no rights, timeout) are logged; the state thread shows the
        /// result.
        /// </summary>
        private void Control(Action<ServiceController> action)
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    action(sc);
                }
            }
            catch (Exception ex)
            {
                Helper.WriteOutput(ex);
            }
            // The state is queried even after a failure, so the page shows the actual state at
            // once instead of after the next poll.
            ServiceState = QueryState();
        }

        private void RunSc(string sArgs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("sc.exe", sArgs);
                // UseShellExecute must be false for CreateNoWindow to take effect.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    // Waiting for sc.exe lets the logged exit code and the refreshed state reflect
                    // its result. The exit code is only logged.
                    p.WaitForExit();
                    Helper.WriteOutput("sc.exe " + sArgs + ": exit code " + p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Helper.WriteOutput(ex);
            }
            ServiceState = QueryState();
        }
        #endregion
    }
}
