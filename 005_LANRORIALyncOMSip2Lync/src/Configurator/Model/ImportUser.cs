/*
 * Holds one user record as strings for data binding: each string property raises PropertyChanged
 * only when the new value differs from the stored one. The b-prefixed bool properties and the
 * Wo-suffixed properties are views over a backing string, reading and writing through it, so the
 * backing setter raises the notification for both the string and its view. Dispose performs no
 * work.
 */
using System;
using System.ComponentModel;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.Model
{
    public class ImportUser : IDisposable, INotifyPropertyChanged
    {
        #region - Private Strings -
        string _DistinguishedName;
        string _Identity;
        string _FirstName;
        string _LastName;
        string _Name;
        string _Guid;
        string _TelephoneNumber;
        string _ObjectCategory;
        string _SamAccountName;
        string _UserPrincipalName;
        string _Sid;
        string _AudioVideoDisabled;
        string _HomeServer;
        string _Enabled;
        string _Visible;
        string _EnabledForFederation;
        string _LineURI;
        string _SipAddress;
        string _RegistrarPool;
        string _TelephoneNumberOriginal;
        /// <summary>
        /// Allocated with eleven null slots, so the getter never returns null unless a caller
        /// assigns a null array.
        /// </summary>
        string[] _TelephoneNumberOriginals = new string[11];
        #endregion
        #region - Public Properties -
        public string DistinguishedName
        {
            get { return this._DistinguishedName; }
            // The inequality guard keeps repeated assignments of the same value from firing
            // PropertyChanged and re-triggering bound views.
            set { if (value != this._DistinguishedName) { this._DistinguishedName = value; OnPropertyChanged("DistinguishedName"); } }
        }
        public string Identity
        {
            get { return this._Identity; }
            set { if (value != this._Identity) { this._Identity = value; OnPropertyChanged("Identity"); } }
        }
        public string FirstName
        {
            get { return this._FirstName; }
            set { if (value != this._FirstName) { this._FirstName = value; OnPropertyChanged("FirstName"); } }
        }
        public string LastName
        {
            get { return this._LastName; }
            set { if (value != this._LastName) { this._LastName = value; OnPropertyChanged("LastName"); } }
        }
        public string Name
        {
            get { return this._Name; }
            set { if (value != this._Name) { this._Name = value; OnPropertyChanged("Name"); } }
        }
        public string Guid
        {
            get { return this._Guid; }
            set { if (value != this._Guid) { this._Guid = value; OnPropertyChanged("Guid"); } }
        }
        public string ObjectCategory
        {
            get { return this._ObjectCategory; }
            set { if (value != this._ObjectCategory) { this._ObjectCategory = value; OnPropertyChanged("ObjectCategory"); } }
        }
        public string SamAccountName
        {
            get { return this._SamAccountName; }
            set { if (value != this._SamAccountName) { this._SamAccountName = value; OnPropertyChanged("SamAccountName"); } }
        }
        public string UserPrincipalName
        {
            get { return this._UserPrincipalName; }
            set { if (value != this._UserPrincipalName) { this._UserPrincipalName = value; OnPropertyChanged("UserPrincipalName"); } }
        }
        public string Sid
        {
            get { return this._Sid; }
            set { if (value != this._Sid) { this._Sid = value; OnPropertyChanged("Sid"); } }
        }
        public string AudioVideoDisabled
        {
            get { return this._AudioVideoDisabled; }
            // Also announces bAudioVideoDisabled, because that property has no field of its own
            // and is computed from this string.
            set { if (value != this._AudioVideoDisabled) { this._AudioVideoDisabled = value; OnPropertyChanged("AudioVideoDisabled"); OnPropertyChanged("bAudioVideoDisabled"); } }
        }
        public bool bAudioVideoDisabled
        {
            // Only the exact string "True" reads as true; "true", "False" and null all read as
            // false. The setter stores bool.ToString(), which is "True" or "False", so a value
            // written here reads back the same.
            get { return (AudioVideoDisabled == "True"); }
            set { AudioVideoDisabled = value.ToString(); }
        }
        public string HomeServer
        {
            get { return this._HomeServer; }
            set { if (value != this._HomeServer) { this._HomeServer = value; OnPropertyChanged("HomeServer"); } }
        }
        public string Enabled
        {
            get { return this._Enabled; }
            set { if (value != this._Enabled) { this._Enabled = value; OnPropertyChanged("Enabled"); OnPropertyChanged("bEnabled"); } }
        }
        public bool bEnabled
        {
            get { return (Enabled == "True"); }
            set { Enabled = value.ToString(); }
        }
        public string Visible
        {
            get { return this._Visible; }
            set { if (value != this._Visible) { this._Visible = value; OnPropertyChanged("Visible"); OnPropertyChanged("bVisible"); } }
        }
        public bool bVisible
        {
            get { return (Visible == "True"); }
            set { Visible = value.ToString(); }
        }
        public string EnabledForFederation
        {
            get { return this._EnabledForFederation; }
            set { if (value != this._EnabledForFederation) { this._EnabledForFederation = value; OnPropertyChanged("EnabledForFederation"); OnPropertyChanged("bEnabledForFederation"); } }
        }
        public bool bEnabledForFederation
        {
            get { return (EnabledForFederation == "True"); }
            set { EnabledForFederation = value.ToString(); }
        }
        public string LineURI
        {
            get { return this._LineURI; }
            // Announces LineURIWoTel as well because that view is derived from this value.
            set { if (value != this._LineURI) { this._LineURI = value; OnPropertyChanged("LineURI"); OnPropertyChanged("LineURIWoTel"); } }
        }
        public string TelephoneNumberOriginal
        {
            get { return this._TelephoneNumberOriginal; }
            set { if (value != this._TelephoneNumberOriginal) { this._TelephoneNumberOriginal = value; OnPropertyChanged("TelephoneNumberOriginal"); } }
        }
        public string[] TelephoneNumberOriginals
        {
            get { return this._TelephoneNumberOriginals; }
            // The guard compares array references, so changing an element of the current array in
            // place raises no notification; only assigning a different array does.
            set { if (value != this._TelephoneNumberOriginals) { this._TelephoneNumberOriginals = value; OnPropertyChanged("TelephoneNumberOriginals"); } }
        }
        public string TelephoneNumber
        {
            get { return this._TelephoneNumber; }
            set { if (value != this._TelephoneNumber) { this._TelephoneNumber = value; OnPropertyChanged("TelephoneNumber"); } }
        }
        public string LineURIWoTel
        {
            get
            {
                // The prefix check is case-sensitive: "tel:+4930" yields "+4930", while
                // "TEL:+4930" or a value without the prefix is returned unchanged, and null stays
                // null.
                return LineURI != null && LineURI.StartsWith("tel:") ? LineURI.Substring(4) : LineURI;
            }
            set
            {
                // The value is taken as the bare number and always prefixed, so setting null
                // stores "tel:"; notifications come from the LineURI setter.
                LineURI = "tel:" + value;
            }
        }
        public string SipAddress
        {
            get { return this._SipAddress; }
            set { if (value != this._SipAddress) { this._SipAddress = value; OnPropertyChanged("SipAddress"); OnPropertyChanged("SipAddressWoSip"); } }
        }
        public string SipAddressWoSip
        {
            get
            {
                // Same case-sensitive stripping as LineURIWoTel: "sip:user" reads as "user",
                // anything else is returned as stored.
                return SipAddress != null && SipAddress.StartsWith("sip:") ? SipAddress.Substring(4) : SipAddress;
            }
            set
            {
                // Prefixes "sip:" unconditionally and relies on the SipAddress setter to raise
                // both notifications.
                SipAddress = "sip:" + value;
            }
        }
        public string RegistrarPool
        {
            get { return this._RegistrarPool; }
            set { if (value != this._RegistrarPool) { this._RegistrarPool = value; OnPropertyChanged("RegistrarPool"); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Checked for null because the event has no handlers until a binding or other listener
            // subscribes.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Empty override point: this class holds no resources, and subclasses may release their
        /// own here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

        }
    }
}
