/*
 * Edits the user's behaviour settings as a wizard page. On Loaded it copies each stored string
 * into a pair of bound properties: a use-default flag and a value. On Unloaded, FillModel writes
 * each pair back into the same User object. Every setter raises PropertyChanged only when the
 * value differs. Without an EditableUser both steps do nothing, so the page keeps its initial
 * state: all flags on, all booleans off and the timer text null.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für AddEditUser04.xaml: the user's behaviour (presence, forwarding of
	/// retargeted calls, early progress, phone offline timer). Each setting either takes the
	/// global default ("&lt;default&gt;") or the user's own value.
	/// </summary>
	public partial class AddEditUser04 : UserControl, IProcedureComponent, INotifyPropertyChanged
	{
		/// <summary>
		/// These texts belong to the IProcedureComponent side of the page, and each setter below
		/// notifies so that a change shows at once.
		/// </summary>
		private string m_headline = "Behaviour";
		private string m_message = "Presence and call behaviour of the user";
		private string m_keyText = "Behaviour";
		/// <summary>
		/// Each behaviour setting is a pair of a flag and a value. The flag starts on, so a page
		/// that never gets a user shows every setting as taken from the default.
		/// </summary>
		private bool m_bUseDefaultModifyUserPresence = true;
		private bool m_bModifyUserPresence;
		private bool m_bUseDefaultPhoneOnlyPresence = true;
		private bool m_bPhoneOnlyPresence;
		private bool m_bUseDefaultCallOnlyPresence = true;
		private bool m_bCallOnlyPresence;
		private bool m_bUseDefaultDeactivateEarlyProgress = true;
		private bool m_bDeactivateEarlyProgress;
		private bool m_bUseDefaultForwardRetargetedTeamCall = true;
		private bool m_bForwardRetargetedTeamCall;
		private bool m_bUseDefaultForwardRetargetedForwardingCall = true;
		private bool m_bForwardRetargetedForwardingCall;
		private bool m_bUseDefaultForwardRetargetedDelegationCall = true;
		private bool m_bForwardRetargetedDelegationCall;
		private bool m_bUseDefaultPhoneOfflineTimer = true;
		/// <summary>
		/// The timer is kept as text so the bound box can hold any entry. It stays null until
		/// Loaded fills it.
		/// </summary>
		private string m_sPhoneOfflineTimer;

		public string Headline
		{
			get
			{
				return this.m_headline;
			}
			set
			{
				if (this.m_headline != value)
				{
					this.m_headline = value;
					this.OnPropertyChanged("Headline");
				}
			}
		}

		public string Message
		{
			get
			{
				return this.m_message;
			}
			set
			{
				if (this.m_message != value)
				{
					this.m_message = value;
					this.OnPropertyChanged("Message");
				}
			}
		}

		public string KeyText
		{
			get
			{
				return this.m_keyText;
			}
			set
			{
				if (this.m_keyText != value)
				{
					this.m_keyText = value;
					this.OnPropertyChanged("KeyText");
				}
			}
		}

		/// <summary>
		/// This is always true, so the page never holds the wizard back and any timer text passes
		/// on to FillModel unchecked; the error text is empty to match.
		/// </summary>
		public bool IsValid
		{
			get { return true; }
		}

		public string ValidationErrorText
		{
			get { return ""; }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised with the property name the bindings use; without subscribers nothing happens.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#region constructor
		/// <summary>
		/// Standardkonstruktor
		/// </summary>
		public AddEditUser04()
		{
			// Without a user, the page only shows its initial state and FillModel writes nothing.
			this.InitializeComponent();
		}

		public User EditableUser { get; set; }

		/// <summary>
		/// Zu bearbeitender User
		/// </summary>
		/// <param name="usr"></param>
		public AddEditUser04(User usr)
		{
			this.InitializeComponent();
			// The page keeps this reference, not a copy, so FillModel writes into that very
			// object.
			EditableUser = usr;
		}
		#endregion

		#region properties
		public bool UseDefaultModifyUserPresence
		{
			get { return m_bUseDefaultModifyUserPresence; }
			set
			{
				// Every property below follows the same pattern. An unchanged value raises no
				// PropertyChanged, so when Loaded sets a flag to the value it already has, no
				// binding update is triggered.
				if (m_bUseDefaultModifyUserPresence != value)
				{
					m_bUseDefaultModifyUserPresence = value;
					OnPropertyChanged("UseDefaultModifyUserPresence");
				}
			}
		}

		public bool ModifyUserPresence
		{
			get { return m_bModifyUserPresence; }
			set
			{
				if (m_bModifyUserPresence != value)
				{
					m_bModifyUserPresence = value;
					OnPropertyChanged("ModifyUserPresence");
				}
			}
		}

		public bool UseDefaultPhoneOnlyPresence
		{
			get { return m_bUseDefaultPhoneOnlyPresence; }
			set
			{
				if (m_bUseDefaultPhoneOnlyPresence != value)
				{
					m_bUseDefaultPhoneOnlyPresence = value;
					OnPropertyChanged("UseDefaultPhoneOnlyPresence");
				}
			}
		}

		public bool PhoneOnlyPresence
		{
			get { return m_bPhoneOnlyPresence; }
			set
			{
				if (m_bPhoneOnlyPresence != value)
				{
					m_bPhoneOnlyPresence = value;
					OnPropertyChanged("PhoneOnlyPresence");
				}
			}
		}

		public bool UseDefaultCallOnlyPresence
		{
			get { return m_bUseDefaultCallOnlyPresence; }
			set
			{
				if (m_bUseDefaultCallOnlyPresence != value)
				{
					m_bUseDefaultCallOnlyPresence = value;
					OnPropertyChanged("UseDefaultCallOnlyPresence");
				}
			}
		}

		public bool CallOnlyPresence
		{
			get { return m_bCallOnlyPresence; }
			set
			{
				if (m_bCallOnlyPresence != value)
				{
					m_bCallOnlyPresence = value;
					OnPropertyChanged("CallOnlyPresence");
				}
			}
		}

		public bool UseDefaultDeactivateEarlyProgress
		{
			get { return m_bUseDefaultDeactivateEarlyProgress; }
			set
			{
				if (m_bUseDefaultDeactivateEarlyProgress != value)
				{
					m_bUseDefaultDeactivateEarlyProgress = value;
					OnPropertyChanged("UseDefaultDeactivateEarlyProgress");
				}
			}
		}

		public bool DeactivateEarlyProgress
		{
			get { return m_bDeactivateEarlyProgress; }
			set
			{
				if (m_bDeactivateEarlyProgress != value)
				{
					m_bDeactivateEarlyProgress = value;
					OnPropertyChanged("DeactivateEarlyProgress");
				}
			}
		}

		public bool UseDefaultForwardRetargetedTeamCall
		{
			get { return m_bUseDefaultForwardRetargetedTeamCall; }
			set
			{
				if (m_bUseDefaultForwardRetargetedTeamCall != value)
				{
					m_bUseDefaultForwardRetargetedTeamCall = value;
					OnPropertyChanged("UseDefaultForwardRetargetedTeamCall");
				}
			}
		}

		public bool ForwardRetargetedTeamCall
		{
			get { return m_bForwardRetargetedTeamCall; }
			set
			{
				if (m_bForwardRetargetedTeamCall != value)
				{
					m_bForwardRetargetedTeamCall = value;
					OnPropertyChanged("ForwardRetargetedTeamCall");
				}
			}
		}

		public bool UseDefaultForwardRetargetedForwardingCall
		{
			get { return m_bUseDefaultForwardRetargetedForwardingCall; }
			set
			{
				if (m_bUseDefaultForwardRetargetedForwardingCall != value)
				{
					m_bUseDefaultForwardRetargetedForwardingCall = value;
					OnPropertyChanged("UseDefaultForwardRetargetedForwardingCall");
				}
			}
		}

		public bool ForwardRetargetedForwardingCall
		{
			get { return m_bForwardRetargetedForwardingCall; }
			set
			{
				if (m_bForwardRetargetedForwardingCall != value)
				{
					m_bForwardRetargetedForwardingCall = value;
					OnPropertyChanged("ForwardRetargetedForwardingCall");
				}
			}
		}

		public bool UseDefaultForwardRetargetedDelegationCall
		{
			get { return m_bUseDefaultForwardRetargetedDelegationCall; }
			set
			{
				if (m_bUseDefaultForwardRetargetedDelegationCall != value)
				{
					m_bUseDefaultForwardRetargetedDelegationCall = value;
					OnPropertyChanged("UseDefaultForwardRetargetedDelegationCall");
				}
			}
		}

		public bool ForwardRetargetedDelegationCall
		{
			get { return m_bForwardRetargetedDelegationCall; }
			set
			{
				if (m_bForwardRetargetedDelegationCall != value)
				{
					m_bForwardRetargetedDelegationCall = value;
					OnPropertyChanged("ForwardRetargetedDelegationCall");
				}
			}
		}

		public bool UseDefaultPhoneOfflineTimer
		{
			get { return m_bUseDefaultPhoneOfflineTimer; }
			set
			{
				if (m_bUseDefaultPhoneOfflineTimer != value)
				{
					m_bUseDefaultPhoneOfflineTimer = value;
					OnPropertyChanged("UseDefaultPhoneOfflineTimer");
				}
			}
		}

		/// <summary>
		/// Any text is accepted here; FillModel decides how it is stored.
		/// </summary>
		public string PhoneOfflineTimer
		{
			get { return m_sPhoneOfflineTimer; }
			set
			{
				if (m_sPhoneOfflineTimer != value)
				{
					m_sPhoneOfflineTimer = value;
					OnPropertyChanged("PhoneOfflineTimer");
				}
			}
		}
		#endregion

		/// <summary>
		/// Benutzerdaten des ausgewählten Benutzers laden
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (EditableUser != null)
			{
				// A flag is on when the stored value is "<default>"; the value shown is then the
				// global default, otherwise the user's own.
				DefaultUser d = DefaultUser.GlobalDefaultUserSettings;
				User u = EditableUser;
				// Each flag must be set before its value line, because the value line reads the
				// flag to choose between the default's getter and the user's getter.
				UseDefaultModifyUserPresence = u.ModifyUserPresence == "<default>";
				// Comparing with true turns a result without a value into false and leaves a plain
				// true or false unchanged. For example, a user storing "<default>" while the
				// global default is on shows the flag set and the box checked.
				ModifyUserPresence = (UseDefaultModifyUserPresence ? d.GetModifyUserPresence() : u.GetModifyUserPresence()) == true;
				UseDefaultPhoneOnlyPresence = u.PhoneOnlyPresence == "<default>";
				PhoneOnlyPresence = (UseDefaultPhoneOnlyPresence ? d.GetPhoneOnlyPresence() : u.GetPhoneOnlyPresence()) == true;
				UseDefaultCallOnlyPresence = u.CallOnlyPresence == "<default>";
				CallOnlyPresence = (UseDefaultCallOnlyPresence ? d.GetCallOnlyPresence() : u.GetCallOnlyPresence()) == true;
				UseDefaultDeactivateEarlyProgress = u.DeactivateEarlyProgress == "<default>";
				DeactivateEarlyProgress = (UseDefaultDeactivateEarlyProgress ? d.GetDeactivateEarlyProgress() : u.GetDeactivateEarlyProgress()) == true;
				UseDefaultForwardRetargetedTeamCall = u.ForwardRetargetedTeamCall == "<default>";
				ForwardRetargetedTeamCall = (UseDefaultForwardRetargetedTeamCall ? d.GetForwardRetargetedTeamCall() : u.GetForwardRetargetedTeamCall()) == true;
				UseDefaultForwardRetargetedForwardingCall = u.ForwardRetargetedForwardingCall == "<default>";
				ForwardRetargetedForwardingCall = (UseDefaultForwardRetargetedForwardingCall ? d.GetForwardRetargetedForwardingCall() : u.GetForwardRetargetedForwardingCall()) == true;
				UseDefaultForwardRetargetedDelegationCall = u.ForwardRetargetedDelegationCall == "<default>";
				ForwardRetargetedDelegationCall = (UseDefaultForwardRetargetedDelegationCall ? d.GetForwardRetargetedDelegationCall() : u.GetForwardRetargetedDelegationCall()) == true;
				UseDefaultPhoneOfflineTimer = u.PhoneOfflineTimer == "<default>";
				// The number is shown as text. With the flag on, the box shows the global
				// default's timer, so a default of 30 shows "30". FillModel does not store that
				// "30" while the flag stays on; it writes the marker instead.
				PhoneOfflineTimer = (UseDefaultPhoneOfflineTimer ? d.GetPhoneOfflineTimer() : u.GetPhoneOfflineTimer()).ToString();
			}
		}

		/// <summary>
		/// Benutzerdaten im Modell speichern
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// Leaving the page is what saves it. FillModel is internal, so other code can also
			// save without an unload.
			this.FillModel();
		}

		/// <summary>
		/// Daten im Usermodell speichern
		/// </summary>
		internal void FillModel()
		{
			if (EditableUser != null)
			{
				User u = EditableUser;
				// When a flag is on, only the marker is stored and the value shown is dropped. So
				// switching a setting back to default discards the user's own value.
				if (UseDefaultModifyUserPresence) u.ModifyUserPresence = "<default>"; else u.SetModifyUserPresence(ModifyUserPresence);
				if (UseDefaultPhoneOnlyPresence) u.PhoneOnlyPresence = "<default>"; else u.SetPhoneOnlyPresence(PhoneOnlyPresence);
				if (UseDefaultCallOnlyPresence) u.CallOnlyPresence = "<default>"; else u.SetCallOnlyPresence(CallOnlyPresence);
				if (UseDefaultDeactivateEarlyProgress) u.DeactivateEarlyProgress = "<default>"; else u.SetDeactivateEarlyProgress(DeactivateEarlyProgress);
				if (UseDefaultForwardRetargetedTeamCall) u.ForwardRetargetedTeamCall = "<default>"; else u.SetForwardRetargetedTeamCall(ForwardRetargetedTeamCall);
				if (UseDefaultForwardRetargetedForwardingCall) u.ForwardRetargetedForwardingCall = "<default>"; else u.SetForwardRetargetedForwardingCall(ForwardRetargetedForwardingCall);
				if (UseDefaultForwardRetargetedDelegationCall) u.ForwardRetargetedDelegationCall = "<default>"; else u.SetForwardRetargetedDelegationCall(ForwardRetargetedDelegationCall);
				// An entry that is no number is stored as is, like the gateway port on page 02;
				// GetPhoneOfflineTimer then reads it as 0.
				if (UseDefaultPhoneOfflineTimer)
					u.PhoneOfflineTimer = "<default>";
				else if (String.IsNullOrEmpty(PhoneOfflineTimer))
					u.PhoneOfflineTimer = "<empty>";
				else
					u.PhoneOfflineTimer = PhoneOfflineTimer;
			}
		}
	}
}
