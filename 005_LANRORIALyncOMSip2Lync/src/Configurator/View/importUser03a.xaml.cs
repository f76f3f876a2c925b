/*
 * Edits one User's Uri, FromAddress, ForwardAddress and Enabled values in a WPF user control that
 * implements IProcedureComponent and reports changes through INotifyPropertyChanged. When it
 * loads, it copies six prefix and postfix defaults from DefaultUser.GlobalDefaultUserSettings. It
 * then decodes EditableUser's stored strings, turning their "<prefix>", "<postfix>", "<empty>" and
 * "<default>" markers into UseDefault flags and plain text. While editing, each setter also raises
 * notification for the matching Result property, which rebuilds prefix, text and postfix on every
 * read. When it unloads, the same markers are encoded back into EditableUser, so EditableUser must
 * be set before loading for either direction to run.
 */
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    /// <summary>
    /// Interaction logic for ucimportuser03a.xaml
    /// </summary>
    public partial class ImportUser03a : UserControl, IProcedureComponent, INotifyPropertyChanged
    {
        #region Interface implementation

        #region Headline
        /// <summary>
        /// Headline, Message and KeyText are fixed texts exposed through IProcedureComponent, with
        /// initial values given here; each setter raises PropertyChanged only when the new value
        /// differs from the stored one.
        /// </summary>
        private string m_headline = "User Configuration";
        public string Headline
        {
            get
            {
                return m_headline;
            }
            set
            {
                if (m_headline != value)
                {
                    m_headline = value;
                    OnPropertyChanged("HeadLine");
                }
            }
        }
        #endregion

        #region Message
        private string m_message = "Configuration settings to identify users and calls";
        public string Message
        {
            get
            {
                return m_message;
            }
            set
            {
                if (m_message != value)
                {
                    m_message = value;
                    OnPropertyChanged("Message");
                }
            }
        }
        #endregion

        #region KeyText
        private string m_keyText = "User settings";
        public string KeyText
        {
            get
            {
                return m_keyText;
            }
            set
            {
                if (m_keyText != value)
                {
                    m_keyText = value;
                    OnPropertyChanged("KeyText");
                }
            }
        }
        #endregion

        /// <summary>
        /// IsValid and ValidationErrorText start as true and empty in both constructors, and only
        /// the Uri and ForwardAddress setters change them afterwards; neither raises
        /// PropertyChanged, so bound views are not told when they change.
        /// </summary>
        public bool IsValid { get; set; }
        public string ValidationErrorText { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name when at least one handler is attached; with no
        /// subscribers the call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// URI edit state: the plain text, whether the global prefix and postfix apply, and the
        /// defaults filled in by UserControl_Loaded. The "&lt;from User&gt;" text stays in place
        /// whenever EditableUser is null or its stored Uri is null or empty.
        /// </summary>
        private string m_sUri = "<from User>";
        private bool   m_bUseDefaultUriPrefix = true;
        private string m_sDefaultUriPrefix;
        private bool   m_bUseDefaultUriPostfix = true;
        private string m_sDefaultUriPostfix;
        private string m_sResultUri;

        /// <summary>
        /// Enabled edit state: whether the default applies, the default itself and the explicit
        /// value. m_bDefaultUserEnabled is not read from the global settings in this control, so it
        /// stays true unless DefaultUserEnabled is set from outside.
        /// </summary>
        private bool m_bUseDefaultUserEnabled = true;
        private bool m_bDefaultUserEnabled = true;
        private bool m_bUserEnabled = true;
        private bool m_bResultUserEnabled = true;

        /// <summary>
        /// Forward address edit state, laid out like the URI fields and decoded and encoded the
        /// same way.
        /// </summary>
        private string m_sForwardAddress = "<from User>";
        private bool   m_bUseDefaultForwardAddressPrefix = true;
        private string m_sDefaultForwardAddressPrefix;
        private bool   m_bUseDefaultForwardAddressPostfix = true;
        private string m_sDefaultForwardAddressPostfix;
        private string m_sResultForwardAddress;

        /// <summary>
        /// From address edit state, laid out like the URI fields but with no emptiness check on its
        /// text.
        /// </summary>
        private string m_sFromAddress = "<from User>";
        private bool m_bUseDefaultFromAddressPrefix = true;
        private string m_sDefaultFromAddressPrefix;
        private bool m_bUseDefaultFromAddressPostfix = true;
        private string m_sDefaultFromAddressPostfix;
        private string m_sResultFromAddress;

        /// <summary>
        /// Leaves EditableUser null, so UserControl_Loaded only fetches the defaults and
        /// UserControl_Unloaded writes nothing until the property is assigned.
        /// </summary>
        public ImportUser03a()
        {
            InitializeComponent();
            IsValid = true;
            ValidationErrorText = "";
        }

        /// <summary>
        /// Before opening this control from a procedure dialog call, this property
        /// has to refer to an instance of User class.
        /// </summary>
        public User EditableUser { get; set; }

        /// <summary>
        /// Same start state as the parameterless constructor, with the user bound at once so the
        /// load and unload handlers read from it and write to it.
        /// </summary>
        public ImportUser03a(User usr)
        {
            InitializeComponent();
            IsValid = true;
            ValidationErrorText = "";
            EditableUser = usr;
        }

        public string Uri
        {
            get { return m_sUri; }
            set
            {
                if (m_sUri != value)
                {
                    m_sUri = value;
                    // An empty URI marks the control invalid at once. A non-empty one restores
                    // validity only when ForwardAddress is also non-empty, so clearing
                    // ForwardAddress and then typing a URI leaves IsValid false with the forward
                    // address message.
                    if (string.IsNullOrEmpty(value))
                    {
                        IsValid = false;
                        ValidationErrorText = "URI must not be empty";
                    }
                    else if (!string.IsNullOrEmpty(ForwardAddress))
                    {
                        IsValid = true;
                        ValidationErrorText = "";
                    }
                    // notify the rest of the class that the model has changed.
                    OnPropertyChanged("Uri");
                    // ResultUri is built from Uri, so its notification is raised too and bindings
                    // on the combined value refresh.
                    OnPropertyChanged("ResultUri");
                }
            }
        }
        /// <summary>
        /// Every default and flag setter below also raises ResultUri, because each one changes the
        /// combined value.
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
        public string ResultUri
        {
            get
            {
                // Appends prefix, text and postfix in fixed order and skips a part whose flag is
                // off. With prefix "a", Uri "b", postfix "c" and both flags on, the result is
                // "abc"; with only the postfix flag off, it is "ab". A null default, as before
                // UserControl_Loaded runs, adds nothing, because C# concatenation treats a null
                // string as empty.
                string _sResult = "";
                if (UseDefaultUriPrefix)
                    _sResult += DefaultUriPrefix;
                _sResult += Uri;
                if (UseDefaultUriPostfix)
                    _sResult += DefaultUriPostfix;
                return _sResult;
            }
            set
            {
                if (m_sResultUri != value)
                {
                    m_sResultUri = value;
                    OnPropertyChanged("ResultUri");
                }
            }
        }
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
        public bool ResultUserEnabled
        {
            get 
            {
                // When the default applies, its value wins regardless of UserEnabled. For example,
                // UseDefaultUserEnabled true, DefaultUserEnabled true and UserEnabled false give
                // true; switching the flag off gives false.
                if (UseDefaultUserEnabled)
                    return DefaultUserEnabled;

                return UserEnabled;
                
            }
            set
            {
                if (m_bResultUserEnabled != value)
                {
                    m_bResultUserEnabled = value;
                    OnPropertyChanged("ResultUserEnabled");
                }
            }
        }

        public string ForwardAddress
        {
            get { return m_sForwardAddress; }
            set
            {
                if (m_sForwardAddress != value)
                {
                    m_sForwardAddress = value;
                    // Mirrors the Uri check with the roles swapped, so IsValid turns true only
                    // once both Uri and ForwardAddress are non-empty, and the message names
                    // whichever field was emptied last.
                    if (string.IsNullOrEmpty(value))
                    {
                        IsValid = false;
                        ValidationErrorText = "Forward Address must not be empty";
                    }
                    else if (!string.IsNullOrEmpty(Uri))
                    {
                        IsValid = true;
                        ValidationErrorText = "";
                    }
                    // notify the rest of the class that the model has changed.
                    OnPropertyChanged("ForwardAddress");
                    // ResultForwardAddress depends on ForwardAddress, so its notification is
                    // raised alongside.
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
        public string ResultForwardAddress
        {
            get
            {
                // Same assembly as ResultUri: prefix if its flag is on, then ForwardAddress, then
                // postfix if its flag is on. A null default contributes nothing.
                string _sResult = "";
                if (UseDefaultForwardAddressPrefix)
                    _sResult += DefaultForwardAddressPrefix;
                _sResult += ForwardAddress;
                if (UseDefaultForwardAddressPostfix)
                    _sResult += DefaultForwardAddressPostfix;
                return _sResult;
            }
            set
            {
                if (m_sResultForwardAddress != value)
                {
                    m_sResultForwardAddress = value;
                    OnPropertyChanged("ResultForwardAddress");
                }
            }
        }

        public string FromAddress
        {
            get { return m_sFromAddress; }
            set
            {
                // Unlike Uri and ForwardAddress, this setter never checks for an empty value and
                // never touches IsValid.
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
        public string ResultFromAddress
        {
            get
            {
                // Same assembly as ResultUri for the from address: optional prefix, text, optional
                // postfix.
                string _sResult = "";
                if (UseDefaultFromAddressPrefix)
                    _sResult += DefaultFromAddressPrefix;
                _sResult += FromAddress;
                if (UseDefaultFromAddressPostfix)
                    _sResult += DefaultFromAddressPostfix;
                return _sResult;
            }
            set
            {
                if (m_sResultFromAddress != value)
                {
                    m_sResultFromAddress = value;
                    OnPropertyChanged("ResultFromAddress");
                }
            }
        }

        /// <summary>
        /// First fills the six defaults so the Result properties show full values. Then, if
        /// EditableUser is set, it decodes each stored string. A null or empty stored string is
        /// skipped, leaving that field's "&lt;from User&gt;" text and its flags on as initialized.
        /// The flags are assigned before the text, and each assignment raises its own
        /// notifications.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Load default resource strings
            DefaultUriPrefix = DefaultUser.GlobalDefaultUserSettings.UriPrefix;
            DefaultUriPostfix = DefaultUser.GlobalDefaultUserSettings.UriPostfix;
            DefaultFromAddressPrefix = DefaultUser.GlobalDefaultUserSettings.FromAddressPrefix;
            DefaultFromAddressPostfix = DefaultUser.GlobalDefaultUserSettings.FromAddressPostfix;
            DefaultForwardAddressPrefix = DefaultUser.GlobalDefaultUserSettings.ForwardAddressPrefix;
            DefaultForwardAddressPostfix = DefaultUser.GlobalDefaultUserSettings.ForwardAddressPostfix;

            if (null != EditableUser)
            {
                if (!string.IsNullOrEmpty(EditableUser.Uri))
                {
                    // The flags come from where the markers sit, so "<prefix>b" gives the prefix
                    // flag on, the postfix flag off and Uri "b". Replace then strips every marker
                    // wherever it appears, so "<prefix><empty>" yields an empty Uri, which the Uri
                    // setter turns into IsValid false with the URI message.
                    UseDefaultUriPrefix  = EditableUser.Uri.StartsWith("<prefix>");
                    UseDefaultUriPostfix = EditableUser.Uri.EndsWith("<postfix>");
                    Uri = EditableUser.Uri.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
                }
                if (!string.IsNullOrEmpty(EditableUser.FromAddress))
                {
                    // Same decoding as the URI. An "<empty>" from address becomes empty text
                    // without affecting IsValid.
                    UseDefaultFromAddressPrefix  = EditableUser.FromAddress.StartsWith("<prefix>");
                    UseDefaultFromAddressPostfix = EditableUser.FromAddress.EndsWith("<postfix>");
                    FromAddress = EditableUser.FromAddress.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
                }
                if (!string.IsNullOrEmpty(EditableUser.ForwardAddress))
                {
                    // Same decoding again. An empty result here passes through the ForwardAddress
                    // setter and marks the control invalid with the forward address message.
                    UseDefaultForwardAddressPrefix  = EditableUser.ForwardAddress.StartsWith("<prefix>");
                    UseDefaultForwardAddressPostfix = EditableUser.ForwardAddress.EndsWith("<postfix>");
                    ForwardAddress = EditableUser.ForwardAddress.Replace("<prefix>", "").Replace("<postfix>", "").Replace("<empty>", "");
                }
                if (!string.IsNullOrEmpty(EditableUser.Enabled))
                {
                    // Only the exact text "<default>" selects the default. Any other non-empty
                    // value is parsed with bool.TryParse, which accepts "True" or "False" in any
                    // case. An unparsable value leaves UserEnabled at its current value.
                    UseDefaultUserEnabled = EditableUser.Enabled == "<default>";
                    bool _bEnabled;
                    if (!UseDefaultUserEnabled && bool.TryParse(EditableUser.Enabled, out _bEnabled))
                        UserEnabled = _bEnabled;
                }
            }
        }
        /// <summary>
        /// Writes the edit state back into EditableUser with the same markers UserControl_Loaded
        /// decodes, so a later load restores the same flags and text. Nothing is written when
        /// EditableUser is null.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (null != EditableUser)
            {
                // Builds the stored URI as optional "<prefix>", the text or "<empty>", then
                // optional "<postfix>". For example, prefix flag on, Uri "b" and postfix flag off
                // give "<prefix>b".
                string _sCode = "";

                if (UseDefaultUriPrefix)
                    _sCode += "<prefix>";
                // An empty Uri is written as "<empty>" so the stored string is never empty. With
                // both flags off and no text it becomes "<empty>", which the next load decodes to
                // both flags off and an empty Uri. An empty string would instead be skipped there,
                // bringing back flags on and "<from User>".
                if (string.IsNullOrEmpty(Uri))
                    _sCode += "<empty>";
                else
                    _sCode += Uri;
                if (UseDefaultUriPostfix)
                    _sCode += "<postfix>";
                EditableUser.Uri = _sCode;

                // for Enabled above handling is not used because null value is NOT allowed!
                if (UseDefaultUserEnabled)
                    EditableUser.Enabled = "<default>";
                else
                    EditableUser.SetEnabled(UserEnabled);

                // _sCode is reset before each field so the encodings do not run together.
                _sCode = "";
                // Encodes the from address exactly like the URI, including "<empty>" for empty
                // text.
                if (UseDefaultFromAddressPrefix)
                    _sCode += "<prefix>";
                if (string.IsNullOrEmpty(FromAddress))
                    _sCode += "<empty>";
                else
                    _sCode += FromAddress;
                if (UseDefaultFromAddressPostfix)
                    _sCode += "<postfix>";
                EditableUser.FromAddress = _sCode;

                _sCode = "";
                // Encodes the forward address exactly like the URI, so its empty state also
                // survives the next load.
                if (UseDefaultForwardAddressPrefix)
                    _sCode += "<prefix>";
                if (string.IsNullOrEmpty(ForwardAddress))
                    _sCode += "<empty>";
                else
                    _sCode += ForwardAddress;
                if (UseDefaultForwardAddressPostfix)
                    _sCode += "<postfix>";
                EditableUser.ForwardAddress = _sCode;
            }
        }
    }
}
