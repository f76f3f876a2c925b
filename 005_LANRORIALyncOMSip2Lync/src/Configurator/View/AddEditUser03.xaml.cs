/*
 * Backs a procedure-dialog step that edits a user's identity and call settings. The URI, forward
 * address and from address are each built from an optional global prefix, the user's own part and
 * an optional global postfix. The enabled and register-for-IM-call settings each choose between a
 * global default and a per-user value. UserControl_Loaded reads the global parts from
 * DefaultUser.GlobalDefaultUserSettings and parses the stored strings of an existing user, where
 * the markers <prefix> and <postfix> record which affixes apply and <empty> marks a blank part.
 * FillModel, run on Unloaded, rebuilds those marker strings. The Uri and ForwardAddress setters
 * maintain IsValid and ValidationErrorText.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für AddEditUser03.xaml
	/// </summary>
	public partial class AddEditUser03 : UserControl, IProcedureComponent, INotifyPropertyChanged
	{
		private string m_headline = "User Configuration";
		private string m_message = "Configuration settings to identify users and calls";
		private string m_keyText = "User";
		#region URI subproperties
		/// <summary>
		/// Affix flags start true, so a new user's addresses are stored with the global prefix and
		/// postfix unless a flag is cleared.
		/// </summary>
		private bool m_bUseDefaultUriPrefix = true;
		private bool m_bUseDefaultUriPostfix = true;
		#endregion
		#region Enabled subproperties
		/// <summary>
		/// The enabled and register flags also start true, so without a loaded user both resolve to
		/// their global defaults.
		/// </summary>
		private bool m_bUseDefaultUserEnabled = true;
		private bool m_bDefaultUserEnabled = true;
		private bool m_bUserEnabled = true;
		private bool m_bResultUserEnabled = true;
		#endregion
		#region Register subproperties
		private bool m_bUseDefaultRegisterForIMCall = true;
		private bool m_bDefaultRegisterForIMCall = true;
		private bool m_bRegisterForIMCall = true;
		private bool m_bResultRegisterForIMCall = true;
		#endregion
		#region Forward Address subproperties
		private bool m_bUseDefaultForwardAddressPrefix = true;
		private bool m_bUseDefaultForwardAddressPostfix = true;
		#endregion
		#region From Address subproperties
		private bool m_bUseDefaultFromAddressPrefix = true;
		private bool m_bUseDefaultFromAddressPostfix = true;
		#endregion
		#region URI properties
		/// <summary>
		/// These own-part fields hold only the user's part, with the markers already removed.
		/// </summary>
		string m_sUri;
		string m_sDefaultUriPrefix;
		string m_sDefaultUriPostfix;
		string m_sResultUri;
		#endregion
		#region forwardAddress properties
		string m_sForwardAddress;
		string m_sDefaultForwardAddressPrefix;
		string m_sDefaultForwardAddressPostfix;
		string m_sResultForwardAddress;
		#endregion
		#region fromAddress properties
		string m_sFromAddress;
		string m_sDefaultFromAddressPrefix;
		string m_sDefaultFromAddressPostfix;
		string m_sResultFromAddress;
		#endregion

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
		/// These are settable because the Uri and ForwardAddress setters update them.
		/// </summary>
		public bool IsValid { get; set; }

		public string ValidationErrorText { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#region constructors
		/// <summary>
		/// Standardkonstruktor
		/// </summary>
		public AddEditUser03()
		{
			this.InitializeComponent();
			// Both constructors start the page as invalid; only a non-empty Uri together with a
			// non-empty ForwardAddress makes it valid.
			this.IsValid = false;
			this.ValidationErrorText = "URI and Forward Address must not be empty";
		}

		public User EditableUser { get; set; }

		/// <summary>
		/// Zu bearbeitender User
		/// </summary>
		/// <param name="usr"></param>
		public AddEditUser03(User usr)
		{
			this.InitializeComponent();
			this.IsValid = false;
			this.ValidationErrorText = "URI and Forward Address must not be empty";
			EditableUser = usr;
		}
		#endregion

		#region public properties

		#region URI subproperties
		public string Uri
		{
			get { return m_sUri; }
			// Validation runs only when the value really changes. A blank value makes the page
			// invalid with a URI message. A non-empty value makes it valid only if ForwardAddress
			// is already non-empty; otherwise IsValid and its text keep their previous values. For
			// example, entering a URI first leaves the constructor's combined message in place
			// until a forward address arrives.
			set
			{
				if (m_sUri != value)
				{
					m_sUri = value;
					if (String.IsNullOrEmpty(value))
					{
						this.IsValid = false;
						this.ValidationErrorText = "URI must not be empty";
					}
					else
					{
						if (!String.IsNullOrEmpty(this.ForwardAddress))
						{
							this.IsValid = true;
							this.ValidationErrorText = "";
						}
					}
					OnPropertyChanged("Uri");
					OnPropertyChanged("ResultUri");
				}
			}
		}

		/// <summary>
		/// Each affix or affix-flag setter re-announces its Result property, because the combined
		/// string depends on it.
		/// </summary>
		public string DefaultUriPrefix
		{
			get { return m_sDefaultUriPrefix; }
			set
			{
				if (m_sDefaultUriPrefix != value)
				{
					m_sDefaultUriPrefix = value;
					OnPropertyChanged("DefaultUriPrefix");
					OnPropertyChanged("ResultUri");
				}
			}
		}

		public bool UseDefaultUriPrefix
		{
			get { return m_bUseDefaultUriPrefix; }
			set
			{
				if (m_bUseDefaultUriPrefix != value)
				{
					m_bUseDefaultUriPrefix = value;
					OnPropertyChanged("UseDefaultUriPrefix");
					OnPropertyChanged("ResultUri");
				}
			}
		}

		public string DefaultUriPostfix
		{
			get { return m_sDefaultUriPostfix; }
			set
			{
				if (m_sDefaultUriPostfix != value)
				{
					m_sDefaultUriPostfix = value;
					OnPropertyChanged("DefaultUriPostfix");
					OnPropertyChanged("ResultUri");
				}
			}
		}

		public bool UseDefaultUriPostfix
		{
			get { return m_bUseDefaultUriPostfix; }
			set
			{
				if (m_bUseDefaultUriPostfix != value)
				{
					m_bUseDefaultUriPostfix = value;
					OnPropertyChanged("UseDefaultUriPostfix");
					OnPropertyChanged("ResultUri");
				}
			}
		}

		/// <summary>
		/// Joins the global prefix (when its flag is set), the user's part and the global postfix
		/// (when its flag is set); a null piece adds nothing. For example, prefix P, Uri u and
		/// postfix S give PuS with both flags on, and uS with only the postfix flag on.
		/// </summary>
		public string ResultUri
		{
			get
			{
				string s = "";
				if (UseDefaultUriPrefix)
				{
					s += this.DefaultUriPrefix;
				}
				s += this.Uri;
				if (UseDefaultUriPostfix)
				{
					s += this.DefaultUriPostfix;
				}
				return s;
			}
			set
			{
				if (this.m_sResultUri != value)
				{
					this.m_sResultUri = value;
					this.OnPropertyChanged("ResultUri");
				}
			}
		}
		#endregion

		#region Enabled subproperties
		public bool UseDefaultUserEnabled
		{
			get { return m_bUseDefaultUserEnabled; }
			set
			{
				if (m_bUseDefaultUserEnabled != value)
				{
					m_bUseDefaultUserEnabled = value;
					OnPropertyChanged("UseDefaultUserEnabled");
					OnPropertyChanged("ResultUserEnabled");
				}
			}
		}

		public bool DefaultUserEnabled
		{
			get { return m_bDefaultUserEnabled; }
			set
			{
				if (m_bDefaultUserEnabled != value)
				{
					m_bDefaultUserEnabled = value;
					OnPropertyChanged("DefaultUserEnabled");
					OnPropertyChanged("ResultUserEnabled");
				}
			}
		}

		public bool UserEnabled
		{
			get { return m_bUserEnabled; }
			set
			{
				if (m_bUserEnabled != value)
				{
					m_bUserEnabled = value;
					OnPropertyChanged("UserEnabled");
					OnPropertyChanged("ResultUserEnabled");
				}
			}
		}

		/// <summary>
		/// Returns the effective enabled state, which is the global default while
		/// UseDefaultUserEnabled is true and the user's own value otherwise.
		/// </summary>
		public bool ResultUserEnabled
		{
			get
			{
				if (this.UseDefaultUserEnabled)
				{
					return this.DefaultUserEnabled;
				}
				return this.UserEnabled;
			}
			set
			{
				if (this.m_bResultUserEnabled != value)
				{
					this.m_bResultUserEnabled = value;
					this.OnPropertyChanged("ResultUserEnabled");
				}
			}
		}
		#endregion

		#region Register subproperties
		public bool UseDefaultRegisterForIMCall
		{
			get { return m_bUseDefaultRegisterForIMCall; }
			set
			{
				if (m_bUseDefaultRegisterForIMCall != value)
				{
					m_bUseDefaultRegisterForIMCall = value;
					OnPropertyChanged("UseDefaultRegisterForIMCall");
					OnPropertyChanged("ResultRegisterForIMCall");
				}
			}
		}

		public bool DefaultRegisterForIMCall
		{
			get { return m_bDefaultRegisterForIMCall; }
			set
			{
				if (m_bDefaultRegisterForIMCall != value)
				{
					m_bDefaultRegisterForIMCall = value;
					OnPropertyChanged("DefaultRegisterForIMCall");
					OnPropertyChanged("ResultRegisterForIMCall");
				}
			}
		}

		public bool RegisterForIMCall
		{
			get { return m_bRegisterForIMCall; }
			set
			{
				if (m_bRegisterForIMCall != value)
				{
					m_bRegisterForIMCall = value;
					OnPropertyChanged("RegisterForIMCall");
					OnPropertyChanged("ResultRegisterForIMCall");
				}
			}
		}

		/// <summary>
		/// Makes the same choice as ResultUserEnabled, here for registering for IM calls.
		/// </summary>
		public bool ResultRegisterForIMCall
		{
			get
			{
				if (this.UseDefaultRegisterForIMCall)
				{
					return this.DefaultRegisterForIMCall;
				}
				return this.RegisterForIMCall;
			}
			set
			{
				if (this.m_bResultRegisterForIMCall != value)
				{
					this.m_bResultRegisterForIMCall = value;
					this.OnPropertyChanged("ResultRegisterForIMCall");
				}
			}
		}
		#endregion

		#region Forward Address subproperties
		public string ForwardAddress
		{
			get { return m_sForwardAddress; }
			// Mirrors the Uri check, with a forward-address message for a blank value. Suppose a
			// stored URI of <empty> is loaded with forward address abc: Uri becomes blank and sets
			// the URI message, then this setter sees the empty Uri and leaves the page invalid
			// with that message.
			set
			{
				if (m_sForwardAddress != value)
				{
					m_sForwardAddress = value;
					if (String.IsNullOrEmpty(value))
					{
						this.IsValid = false;
						this.ValidationErrorText = "Forward Address must not be empty";
					}
					else
					{
						if (!String.IsNullOrEmpty(this.Uri))
						{
							this.IsValid = true;
							this.ValidationErrorText = "";
						}
					}
					OnPropertyChanged("ForwardAddress");
					OnPropertyChanged("ResultForwardAddress");
				}
			}
		}

		public string DefaultForwardAddressPrefix
		{
			get { return m_sDefaultForwardAddressPrefix; }
			set
			{
				if (m_sDefaultForwardAddressPrefix != value)
				{
					m_sDefaultForwardAddressPrefix = value;
					OnPropertyChanged("DefaultForwardAddressPrefix");
					OnPropertyChanged("ResultForwardAddress");
				}
			}
		}

		public bool UseDefaultForwardAddressPrefix
		{
			get { return m_bUseDefaultForwardAddressPrefix; }
			set
			{
				if (m_bUseDefaultForwardAddressPrefix != value)
				{
					m_bUseDefaultForwardAddressPrefix = value;
					OnPropertyChanged("UseDefaultForwardAddressPrefix");
					OnPropertyChanged("ResultForwardAddress");
				}
			}
		}

		public string DefaultForwardAddressPostfix
		{
			get { return m_sDefaultForwardAddressPostfix; }
			set
			{
				if (m_sDefaultForwardAddressPostfix != value)
				{
					m_sDefaultForwardAddressPostfix = value;
					OnPropertyChanged("DefaultForwardAddressPostfix");
					OnPropertyChanged("ResultForwardAddress");
				}
			}
		}

		public bool UseDefaultForwardAddressPostfix
		{
			get { return m_bUseDefaultForwardAddressPostfix; }
			set
			{
				if (m_bUseDefaultForwardAddressPostfix != value)
				{
					m_bUseDefaultForwardAddressPostfix = value;
					OnPropertyChanged("UseDefaultForwardAddressPostfix");
					OnPropertyChanged("ResultForwardAddress");
				}
			}
		}

		/// <summary>
		/// Built the same way as ResultUri, from the forward-address affixes.
		/// </summary>
		public string ResultForwardAddress
		{
			get
			{
				string s = "";
				if (UseDefaultForwardAddressPrefix)
				{
					s += this.DefaultForwardAddressPrefix;
				}
				s += this.ForwardAddress;
				if (UseDefaultForwardAddressPostfix)
				{
					s += this.DefaultForwardAddressPostfix;
				}
				return s;
			}
			set
			{
				if (this.m_sResultForwardAddress != value)
				{
					this.m_sResultForwardAddress = value;
					this.OnPropertyChanged("ResultForwardAddress");
				}
			}
		}
		#endregion

		#region From Address subproperties
		public string FromAddress
		{
			get { return m_sFromAddress; }
			// The from address takes part in no validation, so it may stay empty.
			set
			{
				if (m_sFromAddress != value)
				{
					m_sFromAddress = value;
					OnPropertyChanged("FromAddress");
					OnPropertyChanged("ResultFromAddress");
				}
			}
		}

		public string DefaultFromAddressPrefix
		{
			get { return m_sDefaultFromAddressPrefix; }
			set
			{
				if (m_sDefaultFromAddressPrefix != value)
				{
					m_sDefaultFromAddressPrefix = value;
					OnPropertyChanged("DefaultFromAddressPrefix");
					OnPropertyChanged("ResultFromAddress");
				}
			}
		}

		public bool UseDefaultFromAddressPrefix
		{
			get { return m_bUseDefaultFromAddressPrefix; }
			set
			{
				if (m_bUseDefaultFromAddressPrefix != value)
				{
					m_bUseDefaultFromAddressPrefix = value;
					OnPropertyChanged("UseDefaultFromAddressPrefix");
					OnPropertyChanged("ResultFromAddress");
				}
			}
		}

		public string DefaultFromAddressPostfix
		{
			get { return m_sDefaultFromAddressPostfix; }
			set
			{
				if (m_sDefaultFromAddressPostfix != value)
				{
					m_sDefaultFromAddressPostfix = value;
					OnPropertyChanged("DefaultFromAddressPostfix");
					OnPropertyChanged("ResultFromAddress");
				}
			}
		}

		public bool UseDefaultFromAddressPostfix
		{
			get { return m_bUseDefaultFromAddressPostfix; }
			set
			{
				if (m_bUseDefaultFromAddressPostfix != value)
				{
					m_bUseDefaultFromAddressPostfix = value;
					OnPropertyChanged("UseDefaultFromAddressPostfix");
					OnPropertyChanged("ResultFromAddress");
				}
			}
		}

		/// <summary>
		/// Built the same way as ResultUri, from the from-address affixes.
		/// </summary>
		public string ResultFromAddress
		{
			get
			{
				string s = "";
				if (UseDefaultFromAddressPrefix)
				{
					s += this.DefaultFromAddressPrefix;
				}
				s += this.FromAddress;
				if (UseDefaultFromAddressPostfix)
				{
					s += this.DefaultFromAddressPostfix;
				}
				return s;
			}
			set
			{
				if (this.m_sResultFromAddress != value)
				{
					this.m_sResultFromAddress = value;
					this.OnPropertyChanged("ResultFromAddress");
				}
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Benutzerdaten des ausgewählten Benutzers laden
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// uri
			DefaultUriPrefix = DefaultUser.GlobalDefaultUserSettings.UriPrefix;
			DefaultUriPostfix = DefaultUser.GlobalDefaultUserSettings.UriPostfix;
			// from address
			DefaultFromAddressPrefix = DefaultUser.GlobalDefaultUserSettings.FromAddressPrefix;
			DefaultFromAddressPostfix = DefaultUser.GlobalDefaultUserSettings.FromAddressPostfix;
			// forward address
			DefaultForwardAddressPrefix = DefaultUser.GlobalDefaultUserSettings.ForwardAddressPrefix;
			DefaultForwardAddressPostfix = DefaultUser.GlobalDefaultUserSettings.ForwardAddressPostfix;
			// Comparing with true turns any result other than true into false for the two default
			// flags.
			DefaultRegisterForIMCall = DefaultUser.GlobalDefaultUserSettings.GetRegisterForIMCall() == true;
			DefaultUserEnabled = DefaultUser.GlobalDefaultUserSettings.GetEnabled() == true;
			// Without a User, only the global parts are loaded, so the own parts stay null and
			// each address Result shows just its affixes.
			if (EditableUser != null)
			{
				ComputedUser cUser = new ComputedUser(EditableUser);
				// A flag is set only for the exact stored marker <default>; the per-user value
				// comes from the ComputedUser in either case.
				UseDefaultUserEnabled = EditableUser.Enabled == "<default>";
				UserEnabled = cUser.GetEnabled() == true;
				UseDefaultRegisterForIMCall = EditableUser.RegisterForIMCall == "<default>";
				RegisterForIMCall = cUser.GetRegisterForIMCall() == true;
				// A null or empty stored string is skipped, which leaves both affix flags true and
				// the part unset. Otherwise the flags come from whether the text starts with
				// <prefix> and ends with <postfix>, and then every occurrence of the three markers
				// is removed. For example, <prefix>abc<postfix> gives both flags true and Uri abc,
				// while <prefix><empty> gives the prefix flag only and an empty Uri, which makes
				// the page invalid.
				if (!String.IsNullOrEmpty(EditableUser.Uri))
				{
					UseDefaultUriPrefix = EditableUser.Uri.StartsWith("<prefix>");
					UseDefaultUriPostfix = EditableUser.Uri.EndsWith("<postfix>");
					Uri = EditableUser.Uri.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
				}
				if (!String.IsNullOrEmpty(EditableUser.FromAddress))
				{
					UseDefaultFromAddressPrefix = EditableUser.FromAddress.StartsWith("<prefix>");
					UseDefaultFromAddressPostfix = EditableUser.FromAddress.EndsWith("<postfix>");
					FromAddress = EditableUser.FromAddress.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
				}
				// ForwardAddress is parsed after Uri, so its setter sees the loaded Uri when it
				// decides validity.
				if (!String.IsNullOrEmpty(EditableUser.ForwardAddress))
				{
					UseDefaultForwardAddressPrefix = EditableUser.ForwardAddress.StartsWith("<prefix>");
					UseDefaultForwardAddressPostfix = EditableUser.ForwardAddress.EndsWith("<postfix>");
					ForwardAddress = EditableUser.ForwardAddress.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
				}
			}
		}

		/// <summary>
		/// Benutzerdaten im Modell speichern
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// Writes the fields back into the User each time the control is unloaded.
			this.FillModel();
		}

		/// <summary>
		/// Daten im Usermodell speichern
		/// </summary>
		internal void FillModel()
		{
			// Without a User, nothing is stored.
			if (EditableUser != null)
			{
				#region URI
				// Rebuilds the string that UserControl_Loaded parses: an optional <prefix>, then
				// the part or <empty> when it is blank, then an optional <postfix>. For example,
				// both flags on with Uri abc gives <prefix>abc<postfix>, and the prefix flag alone
				// with a blank Uri gives <prefix><empty>. The <empty> marker keeps the stored
				// string non-empty even with both flags off, so the next load does not skip it.
				string s = "";
				if (UseDefaultUriPrefix)
				{
					s += "<prefix>";
				}
				if (String.IsNullOrEmpty(Uri))
				{
					s += "<empty>";
				}
				else
				{
					s += Uri;
				}
				if (UseDefaultUriPostfix)
				{
					s += "<postfix>";
				}
				EditableUser.Uri = s;
				#endregion
				#region Enabled
				// Stores <default> while the flag is set, otherwise passes the explicit bool to
				// the User's setter method; RegisterForIMCall below works the same way.
				if (UseDefaultUserEnabled)
				{
					EditableUser.Enabled = "<default>";
				}
				else
				{
					EditableUser.SetEnabled(UserEnabled);
				}
				#endregion
				#region RegisterForIMCall
				if (UseDefaultRegisterForIMCall)
				{
					EditableUser.RegisterForIMCall = "<default>";
				}
				else
				{
					EditableUser.SetRegisterForIMCall(RegisterForIMCall);
				}
				#endregion
				#region FromAddress
				// The from and forward addresses use the same encoding as the URI, and s is reset
				// first so the previous address's text is not carried over.
				s = "";
				if (UseDefaultFromAddressPrefix)
				{
					s += "<prefix>";
				}
				if (String.IsNullOrEmpty(FromAddress))
				{
					s += "<empty>";
				}
				else
				{
					s += FromAddress;
				}
				if (UseDefaultFromAddressPostfix)
				{
					s += "<postfix>";
				}
				EditableUser.FromAddress = s;
				#endregion
				#region ForwardAddress
				s = "";
				if (UseDefaultForwardAddressPrefix)
				{
					s += "<prefix>";
				}
				if (String.IsNullOrEmpty(ForwardAddress))
				{
					s += "<empty>";
				}
				else
				{
					s += ForwardAddress;
				}
				if (UseDefaultForwardAddressPostfix)
				{
					s += "<postfix>";
				}
				EditableUser.ForwardAddress = s;
				#endregion
			}
		}
	}
}
