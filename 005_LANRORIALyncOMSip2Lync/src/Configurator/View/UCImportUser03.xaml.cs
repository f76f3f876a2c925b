/*
 * Loads Lync users for import, attaches their phone numbers from Active Directory and lets the
 * user filter them and toggle each user's bAudioVideoDisabled flag. A refresh clears
 * ImportUserList on the UI thread, shows the wizard wait screen and runs bwRefresh_DoWork on a
 * BackgroundWorker. That worker calls Get-CsUser, builds one ImportUser per user object, and
 * marshals each add back to the UI thread; completion closes the wait screen.
 * cboPhoneSelectedIndex picks which TelephoneNumberOriginals slot becomes TelephoneNumberOriginal.
 * Slots 3 to 10 are only read from AD when requested, so choosing one of them before they are
 * loaded triggers a new refresh. The phone regex dialog, the combo handler and the refresh all
 * rebuild TelephoneNumber from the same prefix, regex and suffix settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using LANRORIA.Lync.OMSip2Lync.Configurator.Model;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
  /// <summary>
  /// Interaktionslogik für UCImportUser03.xaml
  /// </summary>
  public partial class ImportUser03 : UserControl, IProcedureComponent, INotifyPropertyChanged
  {
    // Note that I'm using properties with backing fields instead
    // of automatic properties.
    #region IProcedureComponent Members
    private string m_headline = "Userimport";
    /// <summary>
    /// HeadLine
    /// </summary>
    public string Headline
    {
      get
      {
        return m_headline;
      }
      set
      {
        // Equal values return early, so bindings only see PropertyChanged for real changes.
        if (m_headline == value) return;
        m_headline = value;
        OnPropertyChanged("Headline"); // uses INotifyPropertyChanged
      }
    }

    private string m_message = "Choose Users to import";
    public string Message
    {
      get
      {
        return m_message;
      }
      set
      {
        if (m_message == value) return;
        m_message = value;
        OnPropertyChanged("Message"); // uses INotifyPropertyChanged
      }
    }

    private string m_keyText = "Choose Users";
    public string KeyText
    {
      get
      {
        return m_keyText;
      }
      set
      {
        if (m_keyText == value) return;
        m_keyText = value;
        OnPropertyChanged("KeyText"); // uses INotifyPropertyChanged
      }
    }

    // Need to implement INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool IsValid { get; set; }
    public string ValidationErrorText {get; set;}
    #endregion IProcedureComponent
    /// <summary>
    /// Editable User
    /// </summary>
    public User EditableUser { get; set; }
    public const string ImportUserListPropertyName = "ImportUserList";
    private ObservableCollection<ImportUser> _lstImportUser;
    public ObservableCollection<ImportUser> ImportUserList
    {
      get
      {
        return _lstImportUser;
      }
      set
      {
        // Unlike the other setters this one has no equality check: every assignment rebuilds the
        // visible list. Where needs a non-null value, so the list must not be null.
        _lstImportUser = value;
        // The visible list is a separate snapshot filtered on bVisible. Items added to
        // ImportUserList later only show up once this list is rebuilt, which happens at the end of
        // a refresh and in ApplyFilter.
        VisibleImportUserList = new ObservableCollection<ImportUser>(value.Where(u => u.bVisible));

        OnPropertyChanged(ImportUserListPropertyName);
      }
    }

    public const string VisibleImportUserListPropertyName = "VisibleImportUserList";
    private ObservableCollection<ImportUser> _lstVisibleImportUser;
    public ObservableCollection<ImportUser> VisibleImportUserList
    {
      get
      {
        return _lstVisibleImportUser;
      }
      set
      {
        if (_lstVisibleImportUser == value)
        {
          return;
        }
        _lstVisibleImportUser = value;
        OnPropertyChanged(VisibleImportUserListPropertyName);
      }
    }

    public const string SelectedUserPropertyName = "SelectedUser";
    private ImportUser _lvwiSelectedUser;
    public ImportUser SelectedUser
    {
      get
      {
        return _lvwiSelectedUser;
      }
      set
      {
        if (_lvwiSelectedUser == value)
        {
          return;
        }
        _lvwiSelectedUser = value;
        OnPropertyChanged(SelectedUserPropertyName);
      }
    }

    public const string cboPhoneSelectedIndexPropertyName = "cboPhoneSelectedIndex ";
    /// <summary>
    /// The default of 1 selects TelephoneNumberOriginals[1], which a refresh fills from LineURI.
    /// </summary>
    private int _cboPhoneSelectedIndex = 1;
    public int cboPhoneSelectedIndex
    {
      get
      {
        return _cboPhoneSelectedIndex;
      }
      set
      {
        if (_cboPhoneSelectedIndex == value)
        {
          return;
        }
        _cboPhoneSelectedIndex = value;
        OnPropertyChanged(cboPhoneSelectedIndexPropertyName);
      }
    }

    public const string FilterPropertyName = "Filter";
    private string _filter;
    /// <summary>
    /// Set/retrieve filter for import user list
    /// </summary>
    public string Filter
    {
      get
      {
        return _filter;
      }
      set
      {
        if (_filter == value)
        {
          return;
        }
        _filter = value;
        // The name filter is reapplied together with the current FilterSelectedOnly state before
        // bindings are notified.
        ApplyFilter(value, FilterSelectedOnly);
        OnPropertyChanged(FilterPropertyName);
      }
    }

    public const string FilterSelectedOnlyPropertyName = "FilterSelectedOnly";
    private bool _filterSelectedOnly = false;
    /// <summary>
    /// Set/retrieve filter for import user list, use only selected users
    /// </summary>
    public bool FilterSelectedOnly
    {
      get
      {
        return _filterSelectedOnly;
      }
      set
      {
        if (_filterSelectedOnly == value)
        {
          return;
        }
        _filterSelectedOnly = value;
        // The current Filter text is reapplied, so toggling the checkbox never drops the name
        // filter.
        ApplyFilter(Filter, value);
        OnPropertyChanged(FilterSelectedOnlyPropertyName);
      }
    }
    #region Constructor
    public ImportUser03()
    {
      InitializeComponent();
      IsValid = false;
    }
    public ImportUser03(User usr, ObservableCollection<ImportUser> lst)
    {
      InitializeComponent();
      EditableUser = usr;
      // This goes through the ImportUserList setter, which also builds VisibleImportUserList, so
      // lst must be non-null.
      ImportUserList = lst;
      IsValid = false;
    }
    #endregion Constructor
    #region Events

    //MSDN ReportSuppress(ucbf->UCBF)
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // It only refreshes automatically when the list is empty, so reloading the control keeps
      // earlier results. A null list skips the refresh entirely.
      if (ImportUserList != null && ImportUserList.Count == 0)
        btnRefresh_Click(sender, e);
    }

    private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Closes the wait screen opened in btnRefresh_Click. DoWork catches its own exceptions, so
      // this runs after both successful and failed loads.
      ProcedureDialog.CloseWizardWaitScreen.Send();
   }

    //MSDN ReportSuppress(arge->ARGE, retype->ReType)
    private void bwRefresh_DoWork(object sender, DoWorkEventArgs e)
    {
      // Runs on the worker thread. The outer catch logs any failure instead of letting it escape
      // into the worker.
      try
      {
        string strWrite = "";

        // Get all users from globalcatalog or wherever
        var arg = new Dictionary<string, object>();
        arg.Add("Verbose", null);

        string strStdout;
        object objResult;

        // RunCmdlet reports success as its return value and hands back the captured output and the
        // result object separately.
        if (CmdletHelper.RunCmdlet(true, "Get-CsUser", arg, out strStdout, out objResult))
        {
          if (!string.IsNullOrWhiteSpace(strStdout))
            strWrite += "GetCsUser result:" + strStdout + Environment.NewLine;
          // Only pipeline objects whose base type name equals the OCSADUser type are turned into
          // ImportUser entries; all others are skipped.
          foreach (PSObject ps in objResult as Collection<PSObject>)
            if (ps != null && ps.BaseObject.GetType().ToString().CompareTo(@"Microsoft.Rtc.Management.ADConnect.Schema.OCSADUser") == 0)
            {
              var clmPsPropInfo = ps.Properties;

              var impusr = new ImportUser();
              // New entries start visible no matter what Filter or FilterSelectedOnly currently
              // say.
              impusr.bVisible = true;

              // Each property is read inside its own try, so one failing value is logged and the
              // remaining properties are still copied.
              foreach (PSPropertyInfo psPropInfo in clmPsPropInfo)
                try
                {
                  // Unreadable or null properties are skipped, so the matching ImportUser field
                  // keeps its default.
                  if (psPropInfo.IsGettable && (psPropInfo.Value != null))
                  {
                    switch (psPropInfo.Name)
                    {
                      case "DistinguishedName":
                        impusr.DistinguishedName = psPropInfo.Value.ToString();
                        break;
                      case "Identity":
                        impusr.Identity = psPropInfo.Value.ToString();
                        break;
                      case "FirstName":
                        impusr.FirstName = psPropInfo.Value.ToString();
                        break;
                      case "LastName":
                        impusr.LastName = psPropInfo.Value.ToString();
                        break;
                      case "Name":
                        impusr.Name = psPropInfo.Value.ToString();
                        break;
                      case "Guid":
                        impusr.Guid = psPropInfo.Value.ToString();
                        break;
                      case "ObjectCategory":
                        impusr.ObjectCategory = psPropInfo.Value.ToString();
                        break;
                      case "SamAccountName":
                        impusr.SamAccountName = psPropInfo.Value.ToString();
                        break;
                      case "UserPrincipalName":
                        impusr.UserPrincipalName = psPropInfo.Value.ToString();
                        break;
                      case "Sid":
                        impusr.Sid = psPropInfo.Value.ToString();
                        break;
                      case "AudioVideoDisabled":
                        impusr.AudioVideoDisabled = psPropInfo.Value.ToString();
                        break;
                      case "HomeServer":
                        impusr.HomeServer = psPropInfo.Value.ToString();
                        break;
                      case "Enabled":
                        impusr.Enabled = psPropInfo.Value.ToString();
                        break;
                      case "EnabledForFederation":
                        impusr.EnabledForFederation = psPropInfo.Value.ToString();
                        break;
                      case "LineURI":
                        //MSDN ReportSuppress(Assignattributesdirectly,delegatetosetter)
                        impusr.LineURI = psPropInfo.Value.ToString();
                        // Slot 1 holds LineURI and slot 2 holds SipAddress. These slot numbers are
                        // the cboPhone indexes used to pick TelephoneNumberOriginal.
                        impusr.TelephoneNumberOriginals[1] = impusr.LineURI;
                        break;
                      case "SipAddress":
                        //MSDN ReportSuppress(Assignattributesdirectly,delegatetosetter)
                        impusr.SipAddress = psPropInfo.Value.ToString();
                        impusr.TelephoneNumberOriginals[2] = impusr.SipAddress;
                        break;
                      case "RegistrarPool":
                        impusr.RegistrarPool = psPropInfo.Value.ToString();
                        break;
                    }
                  }
                }
                catch (Exception ex)
                {
                  Helper.WriteOutput("EXCEPTION: " + ex.Message);
                }

              // Fetch all phone information (esp. telephoneNumber) from AD
              if (!string.IsNullOrWhiteSpace(impusr.DistinguishedName))
              {
                // AD attributes are only read when the object opens by its distinguished name.
                // Otherwise slot 0 and slots 3 to 10 keep their defaults.
                var oADS = new Fadsi2();
                if (oADS.OpenObject(impusr.DistinguishedName))
                {
                  impusr.TelephoneNumberOriginals[0] = oADS.GetAttributeRefreshed("telephoneNumber");
                  // The eight extra AD reads per user are done only when a refresh was forced for
                  // them or the chosen slot needs them (index 3 or higher).
                  if (m_bGetAllADFields || cboPhoneSelectedIndex >= 3)
                  {
                    impusr.TelephoneNumberOriginals[3] = oADS.GetAttributeRefreshed("otherTelephoneNumber");
                    impusr.TelephoneNumberOriginals[4] = oADS.GetAttributeRefreshed("homePhone");
                    impusr.TelephoneNumberOriginals[5] = oADS.GetAttributeRefreshed("otherHomePhone");
                    impusr.TelephoneNumberOriginals[6] = oADS.GetAttributeRefreshed("ipPhone");
                    impusr.TelephoneNumberOriginals[7] = oADS.GetAttributeRefreshed("otherIpPhone");
                    impusr.TelephoneNumberOriginals[8] = oADS.GetAttributeRefreshed("mobile");
                    impusr.TelephoneNumberOriginals[9] = oADS.GetAttributeRefreshed("otherMobile");
                    impusr.TelephoneNumberOriginals[10] = oADS.GetAttributeRefreshed("msRTCSIP-Line");
                    // Tells cboPhone_SelectionChanged that slots 3 to 10 are loaded, so switching
                    // to them needs no new refresh.
                    m_bGotAllADFields = true;
                  }
                  oADS.CloseObject();
                }
              }
              // TelephoneNumber is built as the first TakeFirst characters, then the regex part,
              // then the last TakeLast characters. Example: "+49 123 4567" with TakeFirst 3, no
              // regex and TakeLast 4 gives "+49" plus "4567", which is "+494567". With the
              // defaults (0, ".*", 0) the result is a copy of the original.
              impusr.TelephoneNumber = "";
              impusr.TelephoneNumberOriginal = impusr.TelephoneNumberOriginals[cboPhoneSelectedIndex];
              if (!string.IsNullOrWhiteSpace(impusr.TelephoneNumberOriginal))
              {
                if (impusr.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeFirst) impusr.TelephoneNumber += impusr.TelephoneNumberOriginal.Substring(0, m_iRxPhoneTakeFirst);
                // With a blank replacement only the first match's text is appended. Otherwise the
                // whole original, with every match replaced, is appended.
                if ((m_rxPhone != null) && (m_rxPhone.IsMatch(impusr.TelephoneNumberOriginal)))
                {
                  if (string.IsNullOrWhiteSpace(m_sRxPhoneReplace))
                    impusr.TelephoneNumber += m_rxPhone.Match(impusr.TelephoneNumberOriginal).Value;
                  else
                    impusr.TelephoneNumber += m_rxPhone.Replace(impusr.TelephoneNumberOriginal, m_sRxPhoneReplace);
                }
                if (impusr.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeLast) impusr.TelephoneNumber += impusr.TelephoneNumberOriginal.Substring(impusr.TelephoneNumberOriginal.Length - m_iRxPhoneTakeLast, m_iRxPhoneTakeLast);
              }
              // Called from the worker thread. The helper moves the add onto the dispatcher thread
              // that owns the collection.
              ThreadSafe_AddUserToList(impusr);
            }
          // Reset so the next plain refresh reads only the fields the selection needs; reached only
          // when Get-CsUser succeeds.
          m_bGotAllADFields = m_bGetAllADFields || cboPhoneSelectedIndex >= 3;
          m_bGetAllADFields = false;
        }
        else
          if (!string.IsNullOrWhiteSpace(strStdout))
            strWrite += "GetCsUser result:" + strStdout + Environment.NewLine;

        // The collected cmdlet output is written once, whether or not the call succeeded.
        Helper.WriteOutput(strWrite);
        // Rebuilt after all adds so the visible list contains the newly loaded users.
        VisibleImportUserList = new ObservableCollection<ImportUser>(ImportUserList.Where(u => u.bVisible));
      }
      catch (Exception ex)
      {
        // This also catches failures outside the per-property try, such as AD access or phone
        // formatting errors.
        Helper.WriteOutput(ex);
      }
    }
    #endregion Events

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    private void btnSelectAll_Click(object sender, RoutedEventArgs e)
    {
      // With more than one row selected only those rows change. With one or no row selected, every
      // visible user changes.
      if (lvwUsers.SelectedItems.Count > 1)
      {
        foreach (var iu in lvwUsers.SelectedItems)
          ((ImportUser)iu).bAudioVideoDisabled = false;
      }
      else
      {
        foreach (var iu in ImportUserList)
          if (iu.bVisible)
            iu.bAudioVideoDisabled = false;
      }
      // Forces a layout pass so the list shows the changed flags right away.
      this.UpdateLayout();
    }

    private void btnSelectNone_Click(object sender, RoutedEventArgs e)
    {
      // Same scope rule as select all, but it sets the flag instead of clearing it.
      if (lvwUsers.SelectedItems.Count > 1)
      {
        foreach (var iu in lvwUsers.SelectedItems)
          ((ImportUser)iu).bAudioVideoDisabled = true;
      }
      else
      {
        foreach (var iu in ImportUserList)
          if (iu.bVisible)
            iu.bAudioVideoDisabled = true;
      }
      this.UpdateLayout();
    }

    private void btnSelectInvert_Click(object sender, RoutedEventArgs e)
    {
      // Flips each flag individually, using the same scope rule as select all.
      if (lvwUsers.SelectedItems.Count > 1)
      {
        foreach (var iu in lvwUsers.SelectedItems)
          ((ImportUser)iu).bAudioVideoDisabled = !((ImportUser)iu).bAudioVideoDisabled;
      }
      else
      {
        foreach (var iu in ImportUserList)
          if (iu.bVisible)
            iu.bAudioVideoDisabled = !iu.bAudioVideoDisabled;
      }
      this.UpdateLayout();
    }

    /// <summary>
    /// Lets Dispatcher.Invoke call ThreadSafe_AddUserToList again on the UI thread.
    /// </summary>
    delegate void delAddUserToList(ImportUser usr);
    private void ThreadSafe_AddUserToList(ImportUser usr)
    {
      // On the UI thread the user is added directly. Otherwise Invoke runs the add synchronously
      // there, so the worker waits until each add is done.
      if (Dispatcher.Thread == System.Threading.Thread.CurrentThread)
      {
        ImportUserList.Add(usr);
      }
      else
      {
        Dispatcher.Invoke(new delAddUserToList(ThreadSafe_AddUserToList), usr);
      }
    }

    private void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
      // Without an EditableUser nothing happens and the current list is kept.
      if (EditableUser == null) return;
      // The clear runs on the UI thread before the worker starts, so the worker only appends.
      ImportUserList.Clear();
      var userx = new ComputedUser(EditableUser);
      // Shown before the worker starts; bw_RunWorkerCompleted closes it.
      ProcedureDialog.ShowWizardWaitScreen.Send();
      var bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
      bw.DoWork += new DoWorkEventHandler(bwRefresh_DoWork);
      bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
      bw.RunWorkerAsync();
    }

    /// <summary>
    /// Replacement text for m_rxPhone. When blank, the first match's text is used instead of a
    /// replace.
    /// </summary>
    private string m_sRxPhoneReplace;
    /// <summary>
    /// Number of leading characters copied before the regex part. The default 0 adds nothing.
    /// </summary>
    private int m_iRxPhoneTakeFirst;
    /// <summary>
    /// Number of trailing characters appended after the regex part. The default 0 adds nothing.
    /// </summary>
    private int m_iRxPhoneTakeLast;
    /// <summary>
    /// True once slots 3 to 10 of TelephoneNumberOriginals have been read for the loaded users.
    /// </summary>
    private bool m_bGotAllADFields = false;
    /// <summary>
    /// Set by the combo handler to force the next refresh to read slots 3 to 10.
    /// </summary>
    private bool m_bGetAllADFields = false;

    /// <summary>
    /// ".*" matches the whole string, so by default the regex step copies the original number.
    /// </summary>
    private Regex m_rxPhone = new Regex(".*");
    /// <summary>
    /// Opens the phone regex dialog with a preview number taken from the selected user, or else
    /// from the first user that has a non-blank number. On accept it stores the dialog's settings
    /// and recomputes TelephoneNumber for every user.
    /// </summary>
    private void btnPhoneRegex_Click(object sender, RoutedEventArgs e)
    {
      var rxdiag=new ImportUserPhoneRegex();
      m_sRxPhoneReplace = null;
      (rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).PreviewAfter = "";
      if (SelectedUser!=null)
      {
        (rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).PreviewBefore = SelectedUser.TelephoneNumberOriginal;
      }
      else
        if (ImportUserList!=null)
          foreach (var Iu in ImportUserList)
            if (!string.IsNullOrWhiteSpace(Iu.TelephoneNumberOriginal))
            {
              (rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).PreviewBefore = Iu.TelephoneNumberOriginal;
              break;
            }
      (rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).UpdatePreview();
      // Settings are only taken over when the dialog returns true.
      if (rxdiag.ShowDialog() == true)
      {
        m_iRxPhoneTakeFirst=(rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).TakeFirst;
        m_iRxPhoneTakeLast=(rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).TakeLast;
        try
        {
          // A blank expression sets m_rxPhone to null, so only the prefix and suffix parts are
          // used.
          if (!string.IsNullOrWhiteSpace((rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).RegExpr))
            m_rxPhone = new Regex((rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).RegExpr);
          else
            m_rxPhone = null;
          m_sRxPhoneReplace = (rxdiag.DataContext as ViewModel.ImportUserPhoneRegex).RegExprReplace;
        }
        catch
        {
          // An invalid pattern makes the Regex constructor throw; the code then falls back to ".*"
          // with no replacement.
          m_rxPhone = new Regex(".*");
          m_sRxPhoneReplace = null;
        }
        // Uses the same formula as the refresh, but keeps each user's current
        // TelephoneNumberOriginal.
        if (ImportUserList!=null)
          foreach (var Iu in ImportUserList)
          {
            Iu.TelephoneNumber="";
            if (!string.IsNullOrWhiteSpace(Iu.TelephoneNumberOriginal))
            {
              if (Iu.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeFirst) Iu.TelephoneNumber += Iu.TelephoneNumberOriginal.Substring(0, m_iRxPhoneTakeFirst);
              if ((m_rxPhone != null) && (m_rxPhone.IsMatch(Iu.TelephoneNumberOriginal)))
              {
                if (string.IsNullOrWhiteSpace(m_sRxPhoneReplace))
                  Iu.TelephoneNumber += m_rxPhone.Match(Iu.TelephoneNumberOriginal).Value;
                else
                  Iu.TelephoneNumber += m_rxPhone.Replace(Iu.TelephoneNumberOriginal, m_sRxPhoneReplace);
              }
              if (Iu.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeLast) Iu.TelephoneNumber += Iu.TelephoneNumberOriginal.Substring(Iu.TelephoneNumberOriginal.Length - m_iRxPhoneTakeLast, m_iRxPhoneTakeLast);
            }
          }
      }
    }

    /// <summary>
    /// Slots 0 to 2 are always filled by a refresh. Slots 3 and higher can only be re-derived in
    /// place once the extra AD fields have been loaded.
    /// </summary>
    private void cboPhone_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (ImportUserList != null)
      {
        if ((cboPhoneSelectedIndex<3) || (m_bGotAllADFields))
        {
          foreach (var Iu in ImportUserList)
          {
            // Switches every user to the chosen slot, then rebuilds TelephoneNumber with the
            // current regex settings.
            Iu.TelephoneNumberOriginal = Iu.TelephoneNumberOriginals[cboPhoneSelectedIndex];
            Iu.TelephoneNumber = "";
            if (!string.IsNullOrWhiteSpace(Iu.TelephoneNumberOriginal))
            {
              if (Iu.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeFirst) Iu.TelephoneNumber += Iu.TelephoneNumberOriginal.Substring(0, m_iRxPhoneTakeFirst);
              if ((m_rxPhone != null) && (m_rxPhone.IsMatch(Iu.TelephoneNumberOriginal)))
              {
                if (string.IsNullOrWhiteSpace(m_sRxPhoneReplace))
                  Iu.TelephoneNumber += m_rxPhone.Match(Iu.TelephoneNumberOriginal).Value;
                else
                  Iu.TelephoneNumber += m_rxPhone.Replace(Iu.TelephoneNumberOriginal, m_sRxPhoneReplace);
              }
              if (Iu.TelephoneNumberOriginal.Length >= m_iRxPhoneTakeLast) Iu.TelephoneNumber += Iu.TelephoneNumberOriginal.Substring(Iu.TelephoneNumberOriginal.Length - m_iRxPhoneTakeLast, m_iRxPhoneTakeLast);
            }
          }
        }
        else
        {
          // The flag makes the refresh read the extra AD fields. DoWork then derives
          // TelephoneNumber using the new index.
          m_bGetAllADFields = true;
          btnRefresh_Click(sender, e);
        }
      }
    }

    /// <summary>
    /// Matches Name case-insensitively against the regex in filter; a blank filter becomes ".*" and
    /// matches every name. With selectedonly set, users whose bAudioVideoDisabled is true are also
    /// hidden. Example: filter "ann" shows "Anna" and "Johann". The filter must be a valid pattern,
    /// since the Regex constructor throws on an invalid one.
    /// </summary>
    private void ApplyFilter(string filter, bool selectedonly)
    {
      if (string.IsNullOrWhiteSpace(filter))
        filter = ".*";
      var rx = new Regex(filter, RegexOptions.IgnoreCase);
      foreach (var u in ImportUserList)
        u.bVisible = rx.IsMatch(u.Name) && (selectedonly?(!u.bAudioVideoDisabled):true);
      // Rebuilt so the bound list reflects the new bVisible values.
      VisibleImportUserList = new ObservableCollection<ImportUser>(ImportUserList.Where(u => u.bVisible));
    }

    private void lvwUsers_KeyUp(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        // Space flips flags with the same scope rule as the invert button.
        case Key.Space:
          if (lvwUsers.SelectedItems.Count > 1)
          {
            foreach (var iu in lvwUsers.SelectedItems)
              ((ImportUser)iu).bAudioVideoDisabled = !((ImportUser)iu).bAudioVideoDisabled;
          }
          else
          {
            foreach (var iu in ImportUserList)
              if (iu.bVisible)
                iu.bAudioVideoDisabled = !iu.bAudioVideoDisabled;
          }
          UpdateLayout();
          break;
      }
    }
  }
}
