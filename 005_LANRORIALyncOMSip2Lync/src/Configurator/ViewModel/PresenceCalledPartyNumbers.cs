/*
 * Edits the phone numbers that are dialled for presence states and call forwarding. The view model
 * wraps one Settings object held in DefaultServerSetting. Each string property reads and writes
 * the matching member of that object, so edits stay in memory until Save. Save persists the
 * settings, shows a popup that a two-second DispatcherTimer closes again, and writes presence.xml
 * from the seven presence numbers. Cancel and LoadSettings swap in a freshly loaded Settings, and
 * the setter of DefaultServerSetting then raises a change for every wrapper so the bound fields
 * show the stored values.
 */
using System;
using System.Linq;
using System.Windows;
using LANRORIA.Lync.OMSip2Lync.Configurator.Model;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Threading;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    public class PresenceCalledPartyNumbers : ViewModelBase
    {
        #region consts
        /// <summary>
        /// Name passed to RaisePropertyChanged when the wrapped Settings object is replaced.
        /// </summary>
        public const string DefaultServerSettingPropertyName = "DefaultServerSetting";
        #endregion

        #region fields

        /// <summary>
        /// Starts as an unloaded Settings instance so the wrapper getters have an object to read
        /// before LoadSettings or Cancel assigns a loaded one.
        /// </summary>
        private Settings _defaultServerSetting = new Settings();

        #endregion //fields


        #region constructor
        /// <summary>
        /// Initializes a new instance of the PresenceCalledPartyNumbers class.
        /// </summary>
        public PresenceCalledPartyNumbers()
        {
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
            }
        }

        public override void Cleanup()
        {
            // Clean own resources if needed
            base.Cleanup();
        }
        #endregion //constructor

        /// <summary>
        /// Gets or sets the <see cref="DefaultServerSetting" />.
        /// </summary>
        public Settings DefaultServerSetting
        {
            get
            {
                return _defaultServerSetting;
            }

            set
            {
                // Assigning the same instance again raises no notifications.
                if (_defaultServerSetting == value)
                {
                    return;
                }

                var oldValue = _defaultServerSetting;
                _defaultServerSetting = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(DefaultServerSettingPropertyName);

                // Update bindings of the values read from the settings
                RaisePropertyChanged("PresenceAvailCalledPartyNumber");
                // The wrappers have no fields of their own, so after a swap each one must be
                // announced by name for its binding to re-read. Every string here must match a
                // property name exactly, including the spelling
                // ForwardCalledPartyNumberReplaceLeadiongZero. All eleven wrappers are listed.
                RaisePropertyChanged("PresenceAwayCalledPartyNumber");
                RaisePropertyChanged("PresenceBrbCalledPartyNumber");
                RaisePropertyChanged("PresenceBusyCalledPartyNumber");
                RaisePropertyChanged("PresenceDndCalledPartyNumber");
                RaisePropertyChanged("PresenceOfflineCalledPartyNumber");
                RaisePropertyChanged("PresenceResetCalledPartyNumber");
                RaisePropertyChanged("ForwardCalledPartyNumberReplaceLeadiongZero");
                RaisePropertyChanged("ForwardCalledPartyNumber");
                RaisePropertyChanged("SimRingCalledPartyNumber");
                RaisePropertyChanged("DisableForwardCalledPartyNumber");
            }
        }
        #region properties
        /// <summary>
        /// Presence Avail Called Party 
        /// </summary>
        public string PresenceAvailCalledPartyNumber
        {
            get
            {
                // Reads straight from the current DefaultServerSetting, so the value changes
                // whenever that object is replaced.
                return DefaultServerSetting.PresenceAvailCalledPartyNumber;
            }

            set
            {
                // An unchanged value returns early, so assigning it again from the binding raises
                // no event.
                if (DefaultServerSetting.PresenceAvailCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceAvailCalledPartyNumber;
                // Writes into the in-memory Settings only. Nothing reaches disk until Save calls
                // DefaultServerSetting.Save, and Cancel throws the edit away by replacing the
                // whole object.
                DefaultServerSetting.PresenceAvailCalledPartyNumber = value;
                RaisePropertyChanged("PresenceAvailCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Away Called Party 
        /// </summary>
        public string PresenceAwayCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceAwayCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceAwayCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceAwayCalledPartyNumber;
                // Same pass-through pattern. In Save this value becomes the Away entry of
                // presence.xml.
                DefaultServerSetting.PresenceAwayCalledPartyNumber = value;
                RaisePropertyChanged("PresenceAwayCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Brb Called Party 
        /// </summary>
        public string PresenceBrbCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceBrbCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceBrbCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceBrbCalledPartyNumber;
                // Written to presence.xml under the label "Be right back".
                DefaultServerSetting.PresenceBrbCalledPartyNumber = value;
                RaisePropertyChanged("PresenceBrbCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Busy Called Party 
        /// </summary>
        public string PresenceBusyCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceBusyCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceBusyCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceBusyCalledPartyNumber;
                // Written to presence.xml under the label "Busy".
                DefaultServerSetting.PresenceBusyCalledPartyNumber = value;
                RaisePropertyChanged("PresenceBusyCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Dnd Called Party 
        /// </summary>
        public string PresenceDndCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceDndCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceDndCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceDndCalledPartyNumber;
                // Written to presence.xml under the label "DND".
                DefaultServerSetting.PresenceDndCalledPartyNumber = value;
                RaisePropertyChanged("PresenceDndCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Offline Called Party 
        /// </summary>
        public string PresenceOfflineCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceOfflineCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceOfflineCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceOfflineCalledPartyNumber;
                // Written to presence.xml under the label "Offline".
                DefaultServerSetting.PresenceOfflineCalledPartyNumber = value;
                RaisePropertyChanged("PresenceOfflineCalledPartyNumber");
            }
        }
        /// <summary>
        /// Presence Reset Called Party 
        /// </summary>
        public string PresenceResetCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.PresenceResetCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.PresenceResetCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.PresenceResetCalledPartyNumber;
                // Written to presence.xml under the label "Reset State".
                DefaultServerSetting.PresenceResetCalledPartyNumber = value;
                RaisePropertyChanged("PresenceResetCalledPartyNumber");
            }
        }
        /// <summary>
        /// Forward Called Party 
        /// </summary>
        public string ForwardCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.ForwardCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.ForwardCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.ForwardCalledPartyNumber;
                // Not part of presence.xml. It is stored only through DefaultServerSetting.Save.
                DefaultServerSetting.ForwardCalledPartyNumber = value;
                RaisePropertyChanged("ForwardCalledPartyNumber");
            }
        }
        /// <summary>
        /// SimRing Called Party 
        /// </summary>
        public string SimRingCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.SimRingCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.SimRingCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.SimRingCalledPartyNumber;
                // Like the forward number, this is saved only with the settings and not added to
                // presence.xml.
                DefaultServerSetting.SimRingCalledPartyNumber = value;
                RaisePropertyChanged("SimRingCalledPartyNumber");
            }
        }
        /// <summary>
        /// DisableForward Called Party 
        /// </summary>
        public string DisableForwardCalledPartyNumber
        {
            get
            {
                return DefaultServerSetting.DisableForwardCalledPartyNumber;
            }

            set
            {
                if (DefaultServerSetting.DisableForwardCalledPartyNumber == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.DisableForwardCalledPartyNumber;
                // Saved only with the settings. Save does not add it to presence.xml.
                DefaultServerSetting.DisableForwardCalledPartyNumber = value;
                RaisePropertyChanged("DisableForwardCalledPartyNumber");
            }
        }
        /// <summary>
        /// ForwardCallNumberReplaceLeading Zero
        /// </summary>
        public string ForwardCalledPartyNumberReplaceLeadiongZero
        {
            get
            {
                return DefaultServerSetting.ForwardCalledPartyNumberReplaceLeadiongZero;
            }

            set
            {
                if (DefaultServerSetting.ForwardCalledPartyNumberReplaceLeadiongZero == value)
                {
                    return;
                }

                var oldValue = DefaultServerSetting.ForwardCalledPartyNumberReplaceLeadiongZero;
                // Saved only with the settings. It is not among the presence menu entries.
                DefaultServerSetting.ForwardCalledPartyNumberReplaceLeadiongZero = value;
                RaisePropertyChanged("ForwardCalledPartyNumberReplaceLeadiongZero");
            }
        }
        #endregion



        #region commands
        /// <summary>
        /// Created on first access and then reused. The string command parameter reaches Save,
        /// which ignores it.
        /// </summary>
        private RelayCommand<string> saveCommand;
        /// <summary>
        /// Gets the SaveCommand.
        /// </summary>
        public RelayCommand<string> SaveCommand
        {
            get
            {
                if (saveCommand == null)
                {
                    saveCommand = new RelayCommand<string>(Save);
                }
                return saveCommand;
            }
        }


        /// <summary>
        /// Created lazily, like SaveCommand. Its parameter is also ignored.
        /// </summary>
        private RelayCommand<string> cancelCommand;
        /// <summary>
        /// Gets the CancelCommand.
        /// </summary>
        public RelayCommand<string> CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand<string>(Cancel);
                }
                return cancelCommand;
            }
        }
        #endregion

        #region privatevar
        /// <summary>
        /// Drives the confirmation popup. Setting it to true also starts the timer that closes the
        /// popup again.
        /// </summary>
        private bool m_bPopupWindowOpen;
        public bool PopupWindowOpen
        {
            get { return m_bPopupWindowOpen; }
            set
            {
                if (m_bPopupWindowOpen == value)
                {
                    return;
                }

                var oldValue = m_bPopupWindowOpen;
                m_bPopupWindowOpen = value;

                // Update bindings, no broadcast
                RaisePropertyChanged("PopupWindowOpen");
                // Only the change from false to true starts a timer. Setting true while it is
                // already true returns early above, so at most one close timer is pending per
                // opening.
                if ( value == true )
                {
                    DispatcherTimer dRestart = new DispatcherTimer();
                    // Arguments are days, hours, minutes, seconds and milliseconds, so the popup
                    // closes after 2 seconds.
                    dRestart.Interval = new TimeSpan(0, 0, 0, 2, 0);
                    dRestart.Tick +=new EventHandler(tick);
                    dRestart.Start();
                }
            }
        }
        /// <summary>
        /// Stops the timer first so it fires only once, then closes the popup through the property,
        /// which raises the change for the view.
        /// </summary>
        private void tick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer).Stop();
            this.PopupWindowOpen = false;
        }
        #endregion

        /// <summary>
        /// The steps run in order: the settings are saved, then the popup is shown, then
        /// presence.xml is written. If writing presence.xml fails, the error is logged, but the
        /// saved settings and the shown popup stay as they are.
        /// </summary>
        private void Save( string s)
        {
            // Save App Config
            DefaultServerSetting.Save();

            PopupWindowOpen = true;

            // presence.xml for Aastra 
            try
            {
                // Each call pairs a menu label with the number currently entered for that presence
                // state. Only the seven presence numbers are used here.
                AastraPresenceMenu aastraPresence = new AastraPresenceMenu();
                aastraPresence.AddPresenceMenuItem("Available", PresenceAvailCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("Busy", PresenceBusyCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("DND", PresenceDndCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("Be right back", PresenceBrbCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("Away", PresenceAwayCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("Reset State", PresenceResetCalledPartyNumber);
                aastraPresence.AddPresenceMenuItem("Offline", PresenceOfflineCalledPartyNumber);

                // The file path comes from AppDataPath of the settings object that was just saved.
                aastraPresence.SaveAsXml(System.IO.Path.Combine(DefaultServerSetting.AppDataPath, "presence.xml"));
            }
            catch (Exception e)
            {
                // Logs a one-line summary first, then the whole exception object.
                Helper.WriteOutput("Save presence.xml for Aastra: " + e.Message);
                Helper.WriteOutput(e);
            }
            
        }

        /// <summary>
        /// Tmp.Load fills a new Settings from storage. Assigning it replaces the edited object and
        /// raises change notifications for all eleven wrappers, so the fields show the stored
        /// values again.
        /// </summary>
        private void Cancel(string s)
        {
            // Revert changes!
            // if i dont revert - the textbox will be saved AFTER focus lost and closing the view!
            Settings tmp = new Settings();
            tmp.Load();
            DefaultServerSetting = tmp;
        }

        /// <summary>
        /// Has the same body as Cancel. It is internal, so other code in the configurator can load
        /// the stored settings into this view model, for example before the view is shown.
        /// </summary>
        internal void LoadSettings()
        {
            // Revert changes!
            // if i dont revert - the textbox will be saved AFTER focus lost and closing the view!
            Settings tmp = new Settings();
            tmp.Load();
            DefaultServerSetting = tmp;
        }



    }
}
