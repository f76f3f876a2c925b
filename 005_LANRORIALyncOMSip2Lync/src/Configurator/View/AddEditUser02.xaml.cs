/*
 * Backs a procedure-dialog step that edits a user's gateway connection. It covers three settings
 * (encryption, gateway FQDN and gateway port), and each one pairs an explicit value with a global
 * default and a flag choosing between them. For each setting, a Result property's getter returns
 * whichever value the flag picks. UserControl_Loaded fills the defaults from
 * DefaultUser.GlobalDefaultUserSettings and, for an existing user, takes the flags and explicit
 * values from that User and a ComputedUser built from it. On unload FillModel writes the choices
 * back into the User, with the marker <default> wherever a flag is set.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für AddEditUser02.xaml
	/// </summary>
	public partial class AddEditUser02 : UserControl, IProcedureComponent, INotifyPropertyChanged
	{
		private string m_headline = "OfficeMaster Gateway";
		private string m_message = "Connection Information to OfficeMaster Gateway";
		private string m_keyText = "Gateway";
		/// <summary>
		/// The flags start true, so without a user to load, every setting resolves to its global
		/// default.
		/// </summary>
		private bool m_bUseDefaultGatewayPort = true;
		private bool m_bUseDefaultGatewayFqdn = true;
		private bool m_bCryptedGateway = true;
		/// <summary>
		/// Loading overwrites the default values every time, but it overwrites CryptedGateway and
		/// the other explicit values only when a user is being edited.
		/// </summary>
		private bool m_bDefaultCryptedGateway = true;
		private bool m_bUseDefaultCryptedGateway = true;
		string m_sGatewayPort;
		string m_sDefaultGatewayPort;
		string m_sGatewayFqdn;
		string m_sDefaultGatewayFqdn;
		string m_sResultGatewayFqdn;
		string m_sResultGatewayPort;
		string m_sResultCryptedGateway;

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
		/// IsValid is constantly true and ValidationErrorText is empty, so nothing entered on this
		/// page is checked.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return true;
			}
		}

		public string ValidationErrorText
		{
			get
			{
				return "";
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Sends the property name to bound subscribers; with no subscriber attached, the call does
		/// nothing.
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
		public AddEditUser02()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// This is null after the parameterless constructor unless it is set afterwards; in that
		/// case Loaded fills only the defaults and FillModel writes nothing.
		/// </summary>
		public User EditableUser { get; set; }

		/// <summary>
		/// Zu bearbeitender User
		/// </summary>
		/// <param name="usr"></param>
		public AddEditUser02(User usr)
		{
			this.InitializeComponent();
			EditableUser = usr;
		}
		#endregion

		#region properties
		public string GatewayPort
		{
			get { return m_sGatewayPort; }
			// The setter also announces ResultGatewayPort, because that getter returns this value
			// whenever UseDefaultGatewayPort is false; each gateway setter below pairs with its
			// Result property the same way.
			set
			{
				if (m_sGatewayPort != value)
				{
					m_sGatewayPort = value;
					OnPropertyChanged("GatewayPort");
					OnPropertyChanged("ResultGatewayPort");
				}
			}
		}

		public string DefaultGatewayPort
		{
			get { return m_sDefaultGatewayPort; }
			set
			{
				if (m_sDefaultGatewayPort != value)
				{
					m_sDefaultGatewayPort = value;
					OnPropertyChanged("DefaultGatewayPort");
					OnPropertyChanged("ResultGatewayPort");
				}
			}
		}

		public bool UseDefaultGatewayPort
		{
			get { return m_bUseDefaultGatewayPort; }
			set
			{
				if (m_bUseDefaultGatewayPort != value)
				{
					m_bUseDefaultGatewayPort = value;
					OnPropertyChanged("UseDefaultGatewayPort");
					OnPropertyChanged("ResultGatewayPort");
				}
			}
		}

		public string GatewayFqdn
		{
			get { return m_sGatewayFqdn; }
			set
			{
				if (m_sGatewayFqdn != value)
				{
					m_sGatewayFqdn = value;
					OnPropertyChanged("GatewayFqdn");
					OnPropertyChanged("ResultGatewayFqdn");
				}
			}
		}

		public string DefaultGatewayFqdn
		{
			get { return m_sDefaultGatewayFqdn; }
			set
			{
				if (m_sDefaultGatewayFqdn != value)
				{
					m_sDefaultGatewayFqdn = value;
					OnPropertyChanged("DefaultGatewayFqdn");
					OnPropertyChanged("ResultGatewayFqdn");
				}
			}
		}

		public bool UseDefaultGatewayFqdn
		{
			get { return m_bUseDefaultGatewayFqdn; }
			set
			{
				if (m_bUseDefaultGatewayFqdn != value)
				{
					m_bUseDefaultGatewayFqdn = value;
					OnPropertyChanged("UseDefaultGatewayFqdn");
					OnPropertyChanged("ResultGatewayFqdn");
				}
			}
		}

		public bool CryptedGateway
		{
			get { return m_bCryptedGateway; }
			set
			{
				if (m_bCryptedGateway != value)
				{
					m_bCryptedGateway = value;
					OnPropertyChanged("CryptedGateway");
					OnPropertyChanged("ResultCryptedGateway");
				}
			}
		}

		public bool DefaultCryptedGateway
		{
			get { return m_bDefaultCryptedGateway; }
			set
			{
				if (m_bDefaultCryptedGateway != value)
				{
					m_bDefaultCryptedGateway = value;
					OnPropertyChanged("DefaultCryptedGateway");
					OnPropertyChanged("ResultCryptedGateway");
				}
			}
		}

		public bool UseDefaultCryptedGateway
		{
			get { return m_bUseDefaultCryptedGateway; }
			set
			{
				if (m_bUseDefaultCryptedGateway != value)
				{
					m_bUseDefaultCryptedGateway = value;
					OnPropertyChanged("UseDefaultCryptedGateway");
					OnPropertyChanged("ResultCryptedGateway");
				}
			}
		}

		/// <summary>
		/// Returns the effective FQDN, which is DefaultGatewayFqdn while the flag is set and
		/// GatewayFqdn otherwise. For example, default "gw1", own "gw2" and flag false give "gw2".
		/// </summary>
		public string ResultGatewayFqdn
		{
			get
			{
				if (this.UseDefaultGatewayFqdn)
				{
					return this.DefaultGatewayFqdn;
				}
				return this.GatewayFqdn;
			}
			set
			{
				if (this.m_sResultGatewayFqdn != value)
				{
					this.m_sResultGatewayFqdn = value;
					this.OnPropertyChanged("ResultGatewayFqdn");
				}
			}
		}

		public string ResultGatewayPort
		{
			get
			{
				if (this.UseDefaultGatewayPort)
				{
					return this.DefaultGatewayPort;
				}
				return this.GatewayPort;
			}
			set
			{
				if (this.m_sResultGatewayPort != value)
				{
					this.m_sResultGatewayPort = value;
					this.OnPropertyChanged("ResultGatewayPort");
				}
			}
		}

		/// <summary>
		/// Turns the effective encryption choice into a label: the default flag decides when
		/// UseDefaultCryptedGateway is true, otherwise CryptedGateway does. True yields (encrypted)
		/// and false yields (unencrypted).
		/// </summary>
		public string ResultCryptedGateway
		{
			get
			{
				if (UseDefaultCryptedGateway)
				{
					if (DefaultCryptedGateway)
						return "(encrypted)";
					else
						return "(unencrypted)";
				}

				if (CryptedGateway)
					return "(encrypted)";
				else
					return "(unencrypted)";
			}
			set
			{
				if (this.m_sResultCryptedGateway != value)
				{
					this.m_sResultCryptedGateway = value;
					this.OnPropertyChanged("ResultCryptedGateway");
				}
			}
		}
		#endregion

		/// <summary>
		/// Benutzerdaten des ausgewählten Benutzers laden
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Comparing with true turns any result other than true into false.
			DefaultCryptedGateway = DefaultUser.GlobalDefaultUserSettings.GetCryptedGateway() == true;
			DefaultGatewayFqdn = DefaultUser.GlobalDefaultUserSettings.GatewayFqdn;
			DefaultGatewayPort = DefaultUser.GlobalDefaultUserSettings.GatewayPort;
			if (EditableUser != null)
			{
				ComputedUser cUser = new ComputedUser(EditableUser);
				// A flag is set only when the raw stored value is exactly the marker <default>;
				// the explicit value is filled from the ComputedUser in either case.
				UseDefaultCryptedGateway = EditableUser.CryptedGateway == "<default>";
				CryptedGateway = cUser.GetCryptedGateway() == true;
				UseDefaultGatewayFqdn = EditableUser.GatewayFqdn == "<default>";
				GatewayFqdn = cUser.GatewayFqdn;
				UseDefaultGatewayPort = EditableUser.GatewayPort == "<default>";
				GatewayPort = cUser.GatewayPort;
			}

		}

		/// <summary>
		/// Benutzerdaten im Modell speichern
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// The User is updated each time the control is unloaded.
			this.FillModel();
		}

		/// <summary>
		/// Daten im Usermodell speichern
		/// </summary>
		internal void FillModel()
		{
			// Each setting is stored either as the <default> marker or as its explicit value.
			if (EditableUser != null)
			{
				// Crypted
				if (UseDefaultCryptedGateway)
				{
					EditableUser.CryptedGateway = "<default>";
				}
				else
				{
					EditableUser.SetCryptedGateway(CryptedGateway);
				}

				// Gatewayserver
				if (UseDefaultGatewayFqdn)
				{
					// Without the flag, a null or empty FQDN is stored as the marker <empty>, so
					// this branch never writes a blank explicit value.
					EditableUser.GatewayFqdn = "<default>";
				}
				else
				{
					// ist der Server leer --> Errorstring hinterlegen
					if (String.IsNullOrEmpty(GatewayFqdn))
						EditableUser.GatewayFqdn = "<empty>";
					else
						EditableUser.GatewayFqdn = GatewayFqdn;
				}

				// Gatewayserver Port
				if (UseDefaultGatewayPort)
				{
					// The port follows the same rule: <default> when the flag is set, <empty> for
					// a blank port, otherwise the entered text.
					EditableUser.GatewayPort = "<default>";
				}
				else
				{
					// ist der Server Port leer --> Errorstring hinterlegen
					if (String.IsNullOrEmpty(GatewayPort))
						EditableUser.GatewayPort = "<empty>";
					else
						EditableUser.GatewayPort = GatewayPort;
				}
			}
		}
	}
}
