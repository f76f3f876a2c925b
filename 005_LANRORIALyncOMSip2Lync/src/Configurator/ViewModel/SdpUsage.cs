/*
 * A WPF view model, built on MVVM Light, that keeps an editable in-memory copy of the SDP usage
 * settings for a configuration window. FillList loads the stored entries into SdpUsageListDisplay,
 * and the add, edit and delete methods then work on that list, matching entries by UserAgent
 * without regard to case. Save writes the whole list back to the settings store and starts a
 * delayed confirmation popup, while Cancel reloads the list and drops unsaved edits. The list
 * stays null until FillList runs, so FillList must come before any edit or save.
 */
using SDPUsageSetting = LANRORIA.Lync.OMSip2Lync.Helpers.Settings.SDPUsageSetting;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;
using System.Collections.ObjectModel;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    public class SdpUsage : ViewModelBase
    {
        #region "DP's"

        /// <summary>
        /// The <see cref="EntryCount" /> property's name.
        /// </summary>
        public const string EntryCountPropertyName = "EntryCount";

        private Int32 _entryCount = 0;
        public const string QueryTimePropertyName = "QueryTime";
        private string _queryTime = null;
        /// <summary>
        /// Backing flag for the popup; a request to open it does not set this flag at once but goes
        /// through two timers in the setter.
        /// </summary>
        private bool m_bPopupWindowOpen = false;
        public const string SdpUsageListDisplayPropertyName = "SdpUsageListDisplay";
        private ObservableCollection<SDPUsageSetting> _lstSdpUsageDisplay = null;

        /// <summary>
        /// The <see cref="SelectedSdpUsage" /> property's name.
        /// </summary>
        public const string SelectedSdpUsagePropertyName = "SelectedSdpUsage";

        private SDPUsageSetting _selectedSdpUsage = null;
        private RelayCommand<string> saveCommand;
        private RelayCommand<string> cancelCommand;

        public override void Cleanup()
        {
            base.Cleanup();
        }

        /// <summary>
        /// Gets the EntryCount property.
        /// </summary>
        public int EntryCount
        {
            get
            {
                return _entryCount;
            }

            set
            {
                // Returning early on an equal value avoids a redundant PropertyChanged
                // notification.
                if (_entryCount == value)
                {
                    return;
                }

                var oldValue = _entryCount;
                _entryCount = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(EntryCountPropertyName);
            }
        }

        public string QueryTime
        {
            get
            {
                return _queryTime;
            }

            set
            {
                if (_queryTime == value)
                {
                    return;
                }

                var oldValue = _queryTime;
                _queryTime = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(QueryTimePropertyName);
            }
        }

        public bool PopupWindowOpen
        {
            get
            {
                return m_bPopupWindowOpen;
            }

            // Outside design mode, setting true leaves the flag false and only schedules the
            // timers, while setting false applies at once.
            set
            {
                if (m_bPopupWindowOpen == value)
                {
                    return;
                }

                if (!IsInDesignMode)
                {
                    var oldValue = m_bPopupWindowOpen;
                    if (value == true)
                    {
                        // One-shot timer: after 500 ms tickstart sets the flag to true, so the
                        // popup appears half a second after the request.
                        System.Windows.Threading.DispatcherTimer tm = new System.Windows.Threading.DispatcherTimer();
                        tm.Interval = new TimeSpan(0, 0, 0, 0, 500);

                        tm.Tick += new EventHandler(tickstart);
                        tm.Start();

                        // A second timer runs from the same moment and clears the flag after 5 s,
                        // so the popup stays visible for about 4.5 s (0.5 s to 5 s).
                        System.Windows.Threading.DispatcherTimer tm2 = new System.Windows.Threading.DispatcherTimer();
                        tm2.Interval = new TimeSpan(0, 0, 0, 5, 0);

                        tm2.Tick += new EventHandler(tickstop);
                        tm2.Start();
                    }
                    else
                    {
                        // Closing takes effect immediately, with no timer.
                        m_bPopupWindowOpen = value;
                        RaisePropertyChanged("PopupWindowOpen");
                    }
                }
            }
        }

        /// <summary>
        /// Stopping the sender makes the timer fire only once.
        /// </summary>
        private void tickstart(object sender, EventArgs e)
        {
            ((System.Windows.Threading.DispatcherTimer)sender).Stop();

            m_bPopupWindowOpen = true;

            RaisePropertyChanged("PopupWindowOpen");

            // The field is already true here, so the setter returns at its equality check and
            // starts no new timers.
            this.PopupWindowOpen = true;
        }

        /// <summary>
        /// Stopping the sender makes the closing timer fire only once.
        /// </summary>
        private void tickstop(object sender, EventArgs e)
        {
            ((System.Windows.Threading.DispatcherTimer)sender).Stop();

            m_bPopupWindowOpen = false;

            RaisePropertyChanged("PopupWindowOpen");
        }

        public ObservableCollection<SDPUsageSetting> SdpUsageListDisplay
        {
            get
            {
                return _lstSdpUsageDisplay;
            }

            set
            {
                if (_lstSdpUsageDisplay == value)
                {
                    return;
                }

                var oldValue = _lstSdpUsageDisplay;
                _lstSdpUsageDisplay = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(SdpUsageListDisplayPropertyName);
            }
        }

        /// <summary>
        /// Gets the SelectedSdpUsage property.
        /// </summary>
        public SDPUsageSetting SelectedSdpUsage
        {
            get
            {
                return _selectedSdpUsage;
            }

            set
            {
                // SDPUsageSetting values are compared with ==, so an equal value (by default, the
                // same reference) raises no notification.
                if (_selectedSdpUsage == value)
                {
                    return;
                }

                var oldValue = _selectedSdpUsage;
                _selectedSdpUsage = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(SelectedSdpUsagePropertyName);
            }
        }

        public RelayCommand<string> SaveCommand
        {
            get
            {
                // The command is created on first access, and the same instance is returned after
                // that.
                return saveCommand
                    ?? (saveCommand = new RelayCommand<string>(Save));
            }
        }

        public RelayCommand<string> CancelCommand
        {
            get
            {
                return cancelCommand
                    ?? (cancelCommand = new RelayCommand<string>(Cancel));
            }
        }

        #endregion "DP's"

        /// <summary>
        /// Initializes a new instance of the SdpUsage class.
        /// </summary>
        public SdpUsage()
        {
            if (IsInDesignMode)
            {
                PopupWindowOpen = true;
            }
        }

        public void FillList()
        {
            // Timing starts before loading so that QueryTime can report how long the load took.
            DateTime dtStart = DateTime.Now;
            try
            {
                dtStart = DateTime.Now;
                try
                {
                    LANRORIA.Lync.OMSip2Lync.Helpers.Settings oSettings = new Helpers.Settings();

                    if (oSettings.SdpUsage != null)
                    {
                        // Copying into a new collection keeps edits away from the settings object
                        // until Save writes them back.
                        SdpUsageListDisplay = new ObservableCollection<SDPUsageSetting>(oSettings.SdpUsage);
                    }
                    else
                    {
                        // A missing stored list becomes an empty collection, so EntryCount is 0
                        // rather than failing.
                        SdpUsageListDisplay = new ObservableCollection<SDPUsageSetting>();
                    }
                    // EntryCount is set only here, so later adds and deletes do not change it
                    // until the next FillList.
                    EntryCount = SdpUsageListDisplay.Count;
                }
                catch (Exception ex1)
                {
                    // Load errors are logged and swallowed, and the list keeps its previous value.
                    LANRORIA.Lync.OMSip2Lync.Helpers.Helper.WriteOutput(ex1);
                }
            }
            catch (Exception ex)
            {
                LANRORIA.Lync.OMSip2Lync.Helpers.Helper.WriteOutput(ex);
            }
            // QueryTime is set even after a failure and holds the elapsed TimeSpan text, such as
            // 00:00:00.0123456.
            QueryTime = (DateTime.Now - dtStart).ToString();
        }

        private void Save(string s)
        {
            // A fresh Settings instance is loaded, and its list is emptied or created so that the
            // displayed list fully replaces the stored one.
            Helpers.Settings ss = new Helpers.Settings();
            if (ss.SdpUsage != null)
            {
                ss.SdpUsage.Clear();
            }
            else
            {
                ss.SdpUsage = new List<SDPUsageSetting>();
            }
            ss.SdpUsage.AddRange(SdpUsageListDisplay);
            ss.Save();
            // Setting true starts the timed confirmation popup described at the property.
            PopupWindowOpen = true;
        }

        private void Cancel(string s)
        {
            // Reloading from the settings store throws away every unsaved add, edit or delete.
            FillList();
        }

        public string GetSelectedUseSdp()
        {
            // Returns null when no row is selected, and otherwise the selected entry's UserAgent.
            return SelectedSdpUsage == null ? null : SelectedSdpUsage.UserAgent;
        }

        public void NewSdpUsage()
        {
            using (SDPUsageSetting oData = new SDPUsageSetting())
            {
                SdpUsageEditView oView = new SdpUsageEditView(oData);
                // The edited entry is added only if the dialog returns true, so cancelling leaves
                // the list unchanged.
                if (oView.ShowDialog() == true)
                {
                    SdpUsageListDisplay.Add(oView.SdpUsage);
                }
            }
        }

        public void EditSdpUsage(string sId)
        {
            // Takes the first entry whose UserAgent matches sId without regard to case; when there
            // are duplicates, only the first is edited.
            SDPUsageSetting sSelected = (from s in SdpUsageListDisplay where string.Compare(s.UserAgent, sId, true) == 0 select s).FirstOrDefault();
            // An unknown id falls back to creating a new entry, just as NewSdpUsage does.
            if (sSelected == null)
            {
                sSelected = new SDPUsageSetting();
                SdpUsageEditView viewNew = new SdpUsageEditView(sSelected);
                if (viewNew.ShowDialog() == true)
                {
                    SdpUsageListDisplay.Add(viewNew.SdpUsage);
                }
            }
            else
            {
                SdpUsageEditView viewEdit = new SdpUsageEditView(sSelected);
                if (viewEdit.ShowDialog() == true)
                {
                    // Removing and then re-adding moves the edited entry to the end of the list.
                    SdpUsageListDisplay.Remove(sSelected);
                    SdpUsageListDisplay.Add(viewEdit.SdpUsage);
                }
            }
        }

        public void DeleteSdpUsage(string sId)
        {
            // Uses the same case-insensitive match as EditSdpUsage, removes only the first match,
            // and does nothing when no entry matches.
            SDPUsageSetting sSelected = (from s in SdpUsageListDisplay where string.Compare(s.UserAgent, sId, true) == 0 select s).FirstOrDefault();
            if (sSelected != null)
            {
                SdpUsageListDisplay.Remove(sSelected);
            }
        }
    }
}
