/*
 * Wraps one Active Directory entry at a time through System.DirectoryServices. OpenObject binds
 * m_entry to an LDAP or GC path, using the stored credentials if any, and the attribute getters
 * and setters then read or commit values on that entry. Most methods catch exceptions instead of
 * throwing. They record a message and code in the shared error fields and return a neutral value
 * such as "", 0, false, null or a one-element array holding "". Call setCredentials before
 * OpenObject, open an object before any attribute call, and run SetPrirozaAttributeType before the
 * Priroza attribute methods.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Collections;

public class Fadsi2 : IDisposable
{
    #region private fields
    /// <summary>
    /// The entry that the instance attribute methods work on. It is null before the first
    /// OpenObject and after CloseObject.
    /// </summary>
    private DirectoryEntry m_entry;

    /// <summary>
    /// Message of the last recorded failure, returned by GetLastErrorMessage. Most public methods
    /// clear it first through ResetLastError, but OpenObject, DeleteRecursive and FindObjects do
    /// not, so after those an older message can remain.
    /// </summary>
    private string m_ErrorMessage;

    /// <summary>
    /// Code of the last recorded failure. It is the ErrorCode of a DirectoryServicesCOMException,
    /// -1 for other failures, and 1 or 5 in a few specific catch blocks.
    /// </summary>
    private int m_iError;

    /// <summary>
    /// Applied only in OpenObject and only when m_Username is not null. The other helpers that
    /// create their own DirectoryEntry bind without it.
    /// </summary>
    private string m_Password;

    /// <summary>
    /// Stays null until setCredentials receives a non-empty user name. While it is null, OpenObject
    /// binds with the identity of the running process.
    /// </summary>
    private string m_Username;

    /// <summary>
    /// Name of the directory attribute that holds the "##"-joined name=value entries used by
    /// GetPrirozaAttribute and SetPrirozaAttribute.
    /// </summary>
    private string m_AttributeName;

    /// <summary>
    /// Distinguished name of a separate object that holds m_AttributeName. It is empty when the
    /// attribute lives on the open entry itself, and null until SetPrirozaAttributeType sets it.
    /// </summary>
    private string m_AttributeAddress;

    /// <summary>
    /// Set by the three OpenPrirozaSystem* methods and cleared by CloseObject. While it is set and
    /// an attribute address is known, the Priroza attribute methods read and write the object at
    /// that address instead of the open entry.
    /// </summary>
    private bool m_systemobject_open;
    #endregion

    #region methods
    private void ResetLastError()
    {
        m_iError = 0;
        m_ErrorMessage = "";
    }

    public void setCredentials(string Username, string Password)
    {
        // An empty user name leaves any earlier credentials in place. A null one throws, because
        // Length is read without a check.
        if (Username.Length > 0)
        {
            m_Username = Username;
            m_Password = Password;
        }
    }

    public bool OpenObject(string Path)
    {
        if (!Path.Contains("LDAP://") && !Path.Contains("GC://"))
        {
            Path = "LDAP://" + Path;
        }
        // m_entry is replaced even when the bind below fails, so after a false return the instance
        // holds an unbound entry for the failed path.
        m_entry = new DirectoryEntry();
        if (m_Username != null)
        {
            m_entry.Username = m_Username;
            m_entry.Password = m_Password;
        }
        try
        {
            m_entry.Path = Path;
            // Forces the bind now, so a bad path or bad credentials give false here instead of
            // failing on the first attribute read.
            m_entry.RefreshCache();
            return true;
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
            return false;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
            return false;
        }
    }

    /// <summary>
    /// Reloads only this attribute from the server before reading it. Missing values and failures
    /// both return 0, so GetLastError tells them apart. A value that is not an int makes the cast
    /// throw, which is recorded as an unknown error with code -1.
    /// </summary>
    public int GetIntegerAttribute(string Attribute)
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache(new string[1] { Attribute });
            if (m_entry.Properties[Attribute].Value != null)
            {
                return (int)m_entry.Properties[Attribute].Value;
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return 0;
    }

    /// <summary>
    /// Works like GetIntegerAttribute. A missing value, a failure and a real false all return
    /// false, so check GetLastError to tell them apart.
    /// </summary>
    public bool GetBooleanAttribute(string Attribute)
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache(new string[1] { Attribute });
            if (m_entry.Properties[Attribute].Value != null)
            {
                return (bool)m_entry.Properties[Attribute].Value;
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return false;
    }
    /// <summary>
    /// Fetches this one attribute from the server first, so it sees changes made since OpenObject.
    /// For multi-valued attributes Value is an array, so use GetMultiValueAttributes for those.
    /// </summary>
    public string GetAttributeRefreshed(string Attribute)
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache(new string[1] { Attribute });
            if (m_entry.Properties[Attribute].Value != null)
            {
                return m_entry.Properties[Attribute].Value.ToString();
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }

        return "";
    }

    /// <summary>
    /// Unlike GetAttributeRefreshed, this reads the property cache as it stood at the last refresh,
    /// with no server round trip. A missing attribute gives "" with no error recorded.
    /// </summary>
    public string GetAttribute(string Attribute)
    {
        try
        {
            ResetLastError();
            if (m_entry.Properties[Attribute].Value != null)
            {
                return m_entry.Properties[Attribute].Value.ToString();
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }

        return "";
    }
    /// <summary>
    /// Uses the forest of the running security context, not m_entry or the stored credentials.
    /// Exceptions from Forest.GetCurrentForest are not caught. When a domain's entry cannot be
    /// read, its DNS name is stored instead of a distinguished name, so the array can mix both
    /// forms. The method returns null when there is no forest or no domains.
    /// </summary>
    public string[] GetDomains()
    {
        Forest currentForest = Forest.GetCurrentForest();
        if (currentForest != null)
        {
            DomainCollection domainCollection = currentForest.Domains;
            if (domainCollection != null && domainCollection.Count > 0)
            {
                string[] array = new string[domainCollection.Count];
                int num = 0;
                foreach (Domain item in domainCollection)
                {
                    try
                    {
                        DirectoryEntry directoryEntry = item.GetDirectoryEntry();
                        array[num] = GetDistinguishedNameFromPath(directoryEntry);
                        num++;
                    }
                    catch
                    {
                        array[num] = item.Name;
                        num++;
                    }
                }
                return array;
            }
        }
        return null;
    }

    private string GetDistinguishedNameFromPath(DirectoryEntry domainEntry)
    {
        string text = domainEntry.Path;
        string text2 = "";
        if (text.Contains("LDAP://"))
        {
            text2 = "LDAP://";
        }
        else if (text.Contains("GC://"))
        {
            text2 = "GC://";
        }
        text = text.Replace(text2, "");
        if (text.Contains("/DC="))
        {
            text = text.Substring(text.IndexOf("/DC=", 0) + 1);
        }
        return text;
    }

    public string[] GetDomainTrusts()
    {
        TrustRelationshipInformationCollection allTrustRelationships = Domain.GetComputerDomain().GetAllTrustRelationships();
        string[] array = new string[allTrustRelationships.Count];
        int num = 0;
        foreach (object item in allTrustRelationships)
        {
            TrustRelationshipInformation trustRelationshipInformation = (TrustRelationshipInformation)item;
            try
            {
                num++;
            }
            catch
            {
                num++;
            }
        }
        return array;
    }

    /// <summary>
    /// Loads objectClass and returns its last value. For the values top, person, user it returns
    /// "user". It returns "object" when there are no values or the read fails.
    /// </summary>
    public string GetObjectClass()
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache(new string[1] { "objectClass" });
            if (m_entry.Properties["objectClass"].Count > 0)
            {
                string[] array = new string[m_entry.Properties["objectClass"].Count];
                int num = 0;
                foreach (object item in m_entry.Properties["objectClass"])
                {
                    array[num] = item.ToString();
                    num++;
                }
                return array[array.Length - 1];
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "object";
    }

    public string[] GetAllowedChildClasses()
    {
        string[] array = null;
        try
        {
            ResetLastError();
            // allowedChildClasses is a constructed attribute, so it is requested by name here; a
            // plain RefreshCache would not load it.
            m_entry.RefreshCache(new string[1] { "allowedChildClasses" });
            if (m_entry.Properties["allowedChildClasses"].Count > 0)
            {
                array = new string[m_entry.Properties["allowedChildClasses"].Count];
                int num = 0;
                foreach (object item in m_entry.Properties["allowedChildClasses"])
                {
                    array[num] = item.ToString();
                    num++;
                }
            }
            else
            {
                // The one-element array holding "" marks "no values". IsListEmpty recognizes it,
                // and callers can index [0] without a null check.
                array = new string[1];
                array[0] = "";
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
            array = new string[1];
            array[0] = "";
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
            array = new string[1];
            array[0] = "";
        }
        return array;
    }

    /// <summary>
    /// Returns each value as a string, in the order the directory returns them. No values and
    /// failures both give the {""} array, so check GetLastError to tell them apart.
    /// </summary>
    public string[] GetMultiValueAttributes(string Attribute)
    {
        string[] array = null;
        try
        {
            ResetLastError();
            m_entry.RefreshCache(new string[1] { Attribute });
            if (m_entry.Properties[Attribute].Count > 0)
            {
                array = new string[m_entry.Properties[Attribute].Count];
                int num = 0;
                foreach (object item in m_entry.Properties[Attribute])
                {
                    array[num] = item.ToString();
                    num++;
                }
            }
            else
            {
                array = new string[1];
                array[0] = "";
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
            array = new string[1];
            array[0] = "";
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
            array = new string[1];
            array[0] = "";
        }
        return array;
    }
    /// <summary>
    /// An empty Value clears the attribute instead of storing an empty string. The cache is
    /// reloaded before the change and again after the commit, so later GetAttribute calls see what
    /// the server now holds.
    /// </summary>
    public bool SetAttribute(string Attribute, string Value)
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache();
            if (Value == "")
            {
                m_entry.Properties[Attribute].Clear();
            }
            else
            {
                m_entry.Properties[Attribute].Value = Value;
            }
            m_entry.CommitChanges();
            m_entry.RefreshCache();
            return true;
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch (UnauthorizedAccessException ex2)
        {
            m_ErrorMessage = ex2.Message.ToString();
            m_iError = -1;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return false;
    }

    /// <summary>
    /// Unlike the string overload, this does not reload the cache before the change. An
    /// UnauthorizedAccessException lands in the general catch, so it is recorded only as an unknown
    /// error with code -1.
    /// </summary>
    public bool SetAttribute(string Attribute, bool Value)
    {
        try
        {
            ResetLastError();
            m_entry.Properties[Attribute].Value = Value;
            m_entry.CommitChanges();
            m_entry.RefreshCache();
            return true;
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return false;
    }

    /// <summary>
    /// Treats null and the single-"" array returned by the list helpers as empty. A zero-length
    /// array counts as not empty, and that is what CreateSearchList returns when nothing matches.
    /// </summary>
    public bool IsListEmpty(string[] List)
    {
        if (List == null)
        {
            return true;
        }
        if (List.Length == 1 && List[0].Length == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removes the open entry's distinguishedName from, or adds it to, the member attribute of each
    /// group path given. Each group's whole member list is read and then written back. Groups that
    /// fail to open are skipped without changing the result. The method returns false only when a
    /// write fails.
    /// </summary>
    public bool SetMemberOf(string[] RemoveValueList, string[] AddValueList)
    {
        bool result = true;
        // Read from the cache loaded by OpenObject. Membership is matched case-insensitively
        // against this value.
        string attribute = GetAttribute("distinguishedName");
        if (RemoveValueList != null)
        {
            foreach (string text in RemoveValueList)
            {
                // Each group is opened in its own instance, which has no credentials set, so it
                // binds with the identity of the running process.
                Fadsi2 fadsi = new Fadsi2();
                if (fadsi.OpenObject(text))
                {
                    string[] multiValueAttributes = fadsi.GetMultiValueAttributes("member");
                    bool flag = false;
                    string[] array = multiValueAttributes;
                    foreach (string a in array)
                    {
                        if (a.ToLower() == attribute.ToLower())
                        {
                            flag = true;
                            break;
                        }
                    }
                    // The write happens only when the DN was found. If it is not listed, the group
                    // is left untouched.
                    if (flag && !IsListEmpty(multiValueAttributes))
                    {
                        ArrayList arrayList = new ArrayList(multiValueAttributes);
                        arrayList.Remove(attribute);
                        if (!fadsi.SetMultiValueAttributes("member", (string[])arrayList.ToArray(typeof(string))))
                        {
                            result = false;
                        }
                    }
                    fadsi.CloseObject();
                }
            }
        }
        if (AddValueList != null)
        {
            foreach (string text2 in AddValueList)
            {
                Fadsi2 fadsi2 = new Fadsi2();
                if (fadsi2.OpenObject(text2))
                {
                    string[] multiValueAttributes2 = fadsi2.GetMultiValueAttributes("member");
                    bool flag2 = false;
                    string[] array2 = multiValueAttributes2;
                    foreach (string a2 in array2)
                    {
                        if (a2.ToLower() == attribute.ToLower())
                        {
                            flag2 = true;
                            break;
                        }
                    }
                    // Only groups that do not already list the DN are written, so adding twice
                    // does not create a duplicate value.
                    if (!flag2)
                    {
                        if (!IsListEmpty(multiValueAttributes2))
                        {
                            ArrayList arrayList2 = new ArrayList(multiValueAttributes2);
                            arrayList2.Add(attribute);
                            if (!fadsi2.SetMultiValueAttributes("member", (string[])arrayList2.ToArray(typeof(string))))
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            // When the group has no members, or its read returned the {""} array,
                            // a fresh one-element list is written. Appending to the marker array
                            // instead would write an empty value alongside the DN.
                            ArrayList arrayList3 = new ArrayList();
                            arrayList3.Add(attribute);
                            if (!fadsi2.SetMultiValueAttributes("member", (string[])arrayList3.ToArray(typeof(string))))
                            {
                                result = false;
                            }
                        }
                    }
                    fadsi2.CloseObject();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Null and zero-length arrays both clear the attribute. Any other array replaces every
    /// existing value with exactly the values given.
    /// </summary>
    public bool SetMultiValueAttributes(string Attribute, string[] Value)
    {
        try
        {
            ResetLastError();
            m_entry.RefreshCache();
            if (Value == null)
            {
                m_entry.Properties[Attribute].Clear();
            }
            else if (Value.Length == 0)
            {
                m_entry.Properties[Attribute].Clear();
            }
            else
            {
                m_entry.Properties[Attribute].Value = Value;
            }
            m_entry.CommitChanges();
            m_entry.RefreshCache();
            return true;
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch (UnauthorizedAccessException ex2)
        {
            m_ErrorMessage = ex2.Message.ToString();
            m_iError = -1;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return false;
    }

    /// <summary>
    /// Safe to call more than once. It always clears the system-object flag, so a later OpenObject
    /// reads the Priroza attributes from the plain entry again.
    /// </summary>
    public void CloseObject()
    {
        try
        {
            ResetLastError();
            if (m_entry != null)
            {
                m_entry.Close();
                m_entry = null;
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        m_systemobject_open = false;
    }

    /// <summary>
    /// Binds a fresh rootDSE entry with no credentials and disposes it afterward; the three methods
    /// below work the same way. The result is a distinguished name such as
    /// "CN=Configuration,DC=a,DC=b", or "" on failure.
    /// </summary>
    public string GetConfigurationContext()
    {
        try
        {
            ResetLastError();
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                directoryEntry.Path = "LDAP://rootDSE";
                directoryEntry.RefreshCache();
                if (directoryEntry.Properties["ConfigurationNamingContext"].Value != null)
                {
                    return directoryEntry.Properties["ConfigurationNamingContext"].Value.ToString();
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "";
    }

    public string GetRootDomainName()
    {
        try
        {
            ResetLastError();
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                directoryEntry.Path = "LDAP://rootDSE";
                directoryEntry.RefreshCache();
                if (directoryEntry.Properties["rootDomainNamingContext"].Value != null)
                {
                    return directoryEntry.Properties["rootDomainNamingContext"].Value.ToString();
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "";
    }

    /// <summary>
    /// Returns the default naming context of the domain that the running process binds to.
    /// OpenPrirozaSystemObject() uses this value.
    /// </summary>
    public string GetCurrentDomain()
    {
        try
        {
            ResetLastError();
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                directoryEntry.Path = "LDAP://rootDSE";
                directoryEntry.RefreshCache();
                if (directoryEntry.Properties["defaultNamingContext"].Value != null)
                {
                    return directoryEntry.Properties["defaultNamingContext"].Value.ToString();
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "";
    }

    /// <summary>
    /// Reads schemaNamingContext the same way; it returns "" when the attribute is missing or
    /// rootDSE cannot be read.
    /// </summary>
    public string GetSchemaContext()
    {
        try
        {
            ResetLastError();
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                directoryEntry.Path = "LDAP://rootDSE";
                directoryEntry.RefreshCache();
                if (directoryEntry.Properties["schemaNamingContext"].Value != null)
                {
                    return directoryEntry.Properties["schemaNamingContext"].Value.ToString();
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "";
    }

    /// <summary>
    /// Looks only under the Services container of the configuration partition. If
    /// GetConfigurationContext fails, the path ends in "CN=Services," and the open fails.
    /// </summary>
    public bool OpenPrirozaSystemGlobalObject()
    {
        string configurationContext = GetConfigurationContext();
        string path = "LDAP://CN=EnterpriseSettings,CN=Priroza electronic UMS,CN=Microsoft Exchange,CN=Services," + configurationContext;
        // The flag is set before the open is tried, so it stays set even when this method returns
        // false.
        m_systemobject_open = true;
        if (OpenObject(path))
        {
            return true;
        }
        return false;
    }

    public bool OpenPrirozaSystemDomainObject(string Domain)
    {
        if (Domain.Contains("LDAP://"))
        {
            Domain = Domain.Substring(7, Domain.Length - 7);
        }
        string path = "LDAP://CN=EnterpriseSettings,CN=Priroza electronic UMS,CN=System," + Domain;
        m_systemobject_open = true;
        if (OpenObject(path))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the default naming context of the running process, so the domain-level object is looked
    /// for in that domain.
    /// </summary>
    public bool OpenPrirozaSystemObject()
    {
        string currentDomain = GetCurrentDomain();
        return OpenPrirozaSystemObject(currentDomain);
    }

    public bool OpenPrirozaSystemObject(string Domain)
    {
        if (Domain.Contains("LDAP://"))
        {
            Domain = Domain.Substring(7, Domain.Length - 7);
        }
        // Read even when the first path succeeds. The object under the domain's System container
        // is tried first, then the one under the configuration partition; the first that binds is
        // kept open.
        string configurationContext = GetConfigurationContext();
        string path = "LDAP://CN=EnterpriseSettings,CN=Priroza electronic UMS,CN=System," + Domain;
        string path2 = "LDAP://CN=EnterpriseSettings,CN=Priroza electronic UMS,CN=Microsoft Exchange,CN=Services," + configurationContext;
        m_systemobject_open = true;
        if (OpenObject(path))
        {
            return true;
        }
        if (OpenObject(path2))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Scans the cached serviceBindingInformation values of the open entry, which are expected as
    /// "name=value". It returns the part after "name=" from the first value that contains the name.
    /// For example, "Port=5060" with "Port" gives "5060". Nothing here is caught, so a null m_entry
    /// throws to the caller.
    /// </summary>
    public string GetPrirozaSystemAttribute(string SystemAttribute)
    {
        ResetLastError();
        string text = SystemAttribute + "=";
        foreach (string item in m_entry.Properties["serviceBindingInformation"])
        {
            if (item.Contains(SystemAttribute))
            {
                return item.Substring(text.Length);
            }
        }
        return "";
    }

    /// <summary>
    /// Parses a descriptor of the form "type##...". "0##attr" targets attr on the open entry.
    /// "5##DN##attr" targets attr on the object at DN. Other type numbers leave both fields
    /// unchanged. A non-numeric type or missing parts throw to the caller.
    /// </summary>
    public void SetPrirozaAttributeType(string AttributeType)
    {
        ResetLastError();
        if (AttributeType.Length <= 0)
        {
            return;
        }
        string[] array = AttributeType.Split(new string[1] { "##" }, StringSplitOptions.RemoveEmptyEntries);
        switch (Convert.ToInt32(array[0]))
        {
            case 0:
                m_AttributeAddress = "";
                m_AttributeName = array[1];
                break;
            case 5:
                m_AttributeAddress = array[1];
                m_AttributeName = array[2];
                break;
        }
    }

    public string GetPrirozaAttributeAddress()
    {
        return m_AttributeAddress;
    }

    /// <summary>
    /// The chosen attribute holds several "name=value" entries joined by "##". This returns the
    /// value of the first entry that starts with AttributeName followed by "=", or an empty string.
    /// </summary>
    public string GetPrirozaAttribute(string AttributeName)
    {
        ResetLastError();
        string text = "";
        // The separate object is read only while an OpenPrirozaSystem* call is in effect.
        // Otherwise the attribute comes from the open entry's cache. A missing attribute throws on
        // ToString, which records an unknown error and leaves text as "".
        if (m_AttributeAddress != null && m_AttributeAddress.Length > 0 && m_systemobject_open)
        {
            string path = "LDAP://" + m_AttributeAddress;
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                try
                {
                    directoryEntry.Path = path;
                    directoryEntry.RefreshCache();
                    text = directoryEntry.Properties[m_AttributeName].Value.ToString();
                    directoryEntry.Close();
                }
                catch (DirectoryServicesCOMException ex)
                {
                    m_ErrorMessage = ex.Message.ToString();
                    m_iError = ex.ErrorCode;
                }
                catch
                {
                    m_ErrorMessage = "An unknown error occured.";
                    m_iError = -1;
                }
            }
        }
        else
        {
            try
            {
                text = m_entry.Properties[m_AttributeName].Value.ToString();
            }
            catch (DirectoryServicesCOMException ex2)
            {
                m_ErrorMessage = ex2.Message.ToString();
                m_iError = ex2.ErrorCode;
            }
            catch
            {
                m_ErrorMessage = "An unknown error occured.";
                m_iError = -1;
            }
        }
        if (text.Length > 0)
        {
            string[] array = text.Split(new string[1] { "##" }, StringSplitOptions.RemoveEmptyEntries);
            string[] array2 = array;
            foreach (string text2 in array2)
            {
                // The "=" is part of the match, so asking for "b" in "bb=3##b=2" skips "bb=3" and
                // returns "2".
                if (text2.StartsWith(AttributeName + "="))
                {
                    return text2.Substring(AttributeName.Length + 1);
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Deletes the entry and all its children on the server. An InvalidOperationException is
    /// recorded with code 1. The error fields are not reset first, so a success can leave an older
    /// error in place.
    /// </summary>
    public bool DeleteRecursive()
    {
        try
        {
            m_entry.DeleteTree();
        }
        catch (InvalidOperationException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = 1;
            return false;
        }
        catch (DirectoryServicesCOMException ex2)
        {
            m_ErrorMessage = ex2.Message.ToString();
            m_iError = ex2.ErrorCode;
            return false;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
            return false;
        }
        return true;
    }

    public bool SetPrirozaAttribute(string AttributeName, string Value)
    {
        ResetLastError();
        string text = "";
        // Unlike the read method, this does not check for null, so SetPrirozaAttributeType must
        // have run before this is called.
        if (m_AttributeAddress.Length > 0 && m_systemobject_open)
        {
            // Reads the current combined value from the same place GetPrirozaAttribute would, so
            // untouched entries are kept. A COM failure here aborts with false, but any other
            // failure continues with an empty text.
            string path = "LDAP://" + m_AttributeAddress;
            using (DirectoryEntry directoryEntry = new DirectoryEntry())
            {
                try
                {
                    directoryEntry.Path = path;
                    directoryEntry.RefreshCache();
                    text = directoryEntry.Properties[m_AttributeName].Value.ToString();
                    directoryEntry.Close();
                }
                catch (DirectoryServicesCOMException ex)
                {
                    m_ErrorMessage = ex.Message.ToString();
                    m_iError = ex.ErrorCode;
                    return false;
                }
                catch
                {
                    m_ErrorMessage = "An unknown error occured.";
                    m_iError = -1;
                }
            }
        }
        else
        {
            try
            {
                text = m_entry.Properties[m_AttributeName].Value.ToString();
            }
            catch (DirectoryServicesCOMException ex3)
            {
                m_ErrorMessage = "Get former values: " + ex3.Message.ToString();
                m_iError = ex3.ErrorCode;
                return false;
            }
            catch (UnauthorizedAccessException ex4)
            {
                m_ErrorMessage = "Get former values: " + ex4.Message.ToString();
                m_iError = 5;
            }
            catch (NullReferenceException)
            {
                text = "";
            }
            catch
            {
                m_ErrorMessage = "An unknown error occured.";
                m_iError = -1;
            }
        }
        // Rebuilds the combined value. "a=1##b=2" with b=9 becomes "a=1##b=9", and with c=3 it
        // becomes "a=1##b=2##c=3". An empty value becomes "c=3". Every entry with the name is
        // replaced, so "b=1##b=2" becomes "b=9##b=9". Empty fragments are dropped by the split.
        if (text.Length > 0)
        {
            string[] array = text.Split(new string[1] { "##" }, StringSplitOptions.RemoveEmptyEntries);
            if (Array.Exists(array, s => s.StartsWith(AttributeName + "=")))
            {
                text = "";
                string[] array2 = array;
                foreach (string text2 in array2)
                {
                    if (text2.StartsWith(AttributeName + "="))
                    {
                        if (text.Length > 0)
                        {
                            text = text + "##" + AttributeName + "=" + Value;
                        }
                        else
                        {
                            text = AttributeName + "=" + Value;
                        }
                    }
                    else if (text.Length > 0)
                    {
                        text = text + "##" + text2;
                    }
                    else
                    {
                        text = text2;
                    }
                }
            }
            else
            {
                text = text + "##" + AttributeName + "=" + Value;
            }
        }
        else
        {
            text = AttributeName + "=" + Value;
        }
        // The write goes back to the same place the read came from. A separate object is bound
        // with a fresh DirectoryEntry that has no credentials.
        if (m_AttributeAddress.Length > 0 && m_systemobject_open)
        {
            string path2 = "LDAP://" + m_AttributeAddress;
            using (DirectoryEntry directoryEntry2 = new DirectoryEntry())
            {
                try
                {
                    directoryEntry2.Path = path2;
                    directoryEntry2.RefreshCache();
                    directoryEntry2.Properties[m_AttributeName].Value = text;
                    directoryEntry2.CommitChanges();
                    directoryEntry2.RefreshCache();
                    directoryEntry2.Close();
                    return true;
                }
                catch (DirectoryServicesCOMException ex5)
                {
                    m_ErrorMessage = ex5.Message.ToString();
                    m_iError = ex5.ErrorCode;
                }
                catch
                {
                    m_ErrorMessage = "An unknown error occured.";
                    m_iError = -1;
                }
            }
        }
        else
        {
            try
            {
                // Reloads before writing, then commits and reloads again so the cache matches the
                // server.
                m_entry.RefreshCache();
                m_entry.Properties[m_AttributeName].Value = text;
                m_entry.CommitChanges();
                m_entry.RefreshCache();
                return true;
            }
            catch (DirectoryServicesCOMException ex6)
            {
                m_ErrorMessage = "Set values: " + ex6.Message.ToString();
                m_iError = ex6.ErrorCode;
            }
            catch (UnauthorizedAccessException ex7)
            {
                m_ErrorMessage = ex7.Message.ToString();
                m_iError = 5;
            }
            catch
            {
                m_ErrorMessage = "An unknown error occured.";
                m_iError = -1;
            }
        }
        return false;
    }

    public string FindSingleObject(string BaseDN, string LDAP)
    {
        return FindSingleObject(BaseDN, LDAP, "LDAP://");
    }

    /// <summary>
    /// Searches the whole subtree under BaseDN and returns the path of the first hit. The scheme is
    /// stripped and Prefix is added in its place; an empty Prefix returns the bare path, and any
    /// server part is kept. No match makes FindOne return null, which is recorded as an unknown
    /// error with "" returned.
    /// </summary>
    public string FindSingleObject(string BaseDN, string LDAP, string Prefix)
    {
        ResetLastError();
        string path = "";
        if (BaseDN.Contains("LDAP://"))
        {
            path = BaseDN;
        }
        else
        {
            path = "LDAP://" + BaseDN;
        }
        try
        {
            using (DirectoryEntry searchRoot = new DirectoryEntry(path))
            {
                using (DirectorySearcher directorySearcher = new DirectorySearcher(searchRoot))
                {
                    directorySearcher.SearchScope = SearchScope.Subtree;
                    directorySearcher.Filter = LDAP;
                    string text = directorySearcher.FindOne().Path;
                    if (text.Contains("LDAP://"))
                    {
                        text = text.Substring(7);
                    }
                    if (text.Contains("GC://"))
                    {
                        text = text.Substring(5);
                    }
                    if (Prefix.Length > 0)
                    {
                        return Prefix + text;
                    }
                    return text;
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
        }
        return "";
    }

    /// <summary>
    /// With no SearchRoot the searcher uses the default domain of the running context. An empty
    /// filter keeps the searcher's default. searchTimeout is in seconds, so 30 gives 00:00:30, and
    /// 0 or less keeps the default. The caller owns the returned collection and should dispose it.
    /// The method returns null on failure.
    /// </summary>
    public SearchResultCollection FindObjects(string filter, int searchTimeout, string[] propertiesToLoad)
    {
        try
        {
            using (DirectorySearcher directorySearcher = new DirectorySearcher())
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    directorySearcher.Filter = filter;
                }
                if (searchTimeout > 0)
                {
                    directorySearcher.ClientTimeout = new TimeSpan(0, 0, searchTimeout);
                }
                if (propertiesToLoad != null && propertiesToLoad.Length != 0)
                {
                    directorySearcher.PropertiesToLoad.AddRange(propertiesToLoad);
                }
                return directorySearcher.FindAll();
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
        }
        catch (Exception ex2)
        {
            m_ErrorMessage = ex2.Message;
            m_iError = -1;
        }
        return null;
    }

    public string[] CreateSearchList(string BaseDN, string LDAP, SearchScope Scope)
    {
        return CreateSearchList(BaseDN, LDAP, Scope, "LDAP://", 1000);
    }

    public string[] CreateSearchList(string BaseDN, string LDAP, SearchScope Scope, string Prefix, int MaximumItems)
    {
        string[] array = null;
        ResetLastError();
        string path = "";
        if (BaseDN.Contains("LDAP://"))
        {
            path = BaseDN;
        }
        else
        {
            path = "LDAP://" + BaseDN;
        }
        if (BaseDN == "GC:")
        {
            path = "GC://";
        }
        try
        {
            DirectoryEntry directoryEntry = new DirectoryEntry(path);
            if (BaseDN == "GC:")
            {
                string rootDomainName = GetRootDomainName();
                directoryEntry.Dispose();
                directoryEntry = new DirectoryEntry("GC://" + rootDomainName);
            }
            // Disposes whichever entry was finally chosen, together with the searcher.
            using (directoryEntry)
            using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
            {
                directorySearcher.SearchScope = Scope;
                directorySearcher.Filter = LDAP;
                // Caps the number of results returned, for example at 1000 through the short
                // overload.
                directorySearcher.SizeLimit = MaximumItems;
                using (SearchResultCollection searchResultCollection = directorySearcher.FindAll())
                {
                    // No matches give a zero-length array, while failures give the {""} array.
                    // IsListEmpty treats only the second as empty.
                    array = new string[searchResultCollection.Count];
                    int num = 0;
                    foreach (object item in searchResultCollection)
                    {
                        string text = ((SearchResult)item).Path;
                        if (text.Contains("LDAP://"))
                        {
                            text = text.Substring(7);
                        }
                        if (text.Contains("GC://"))
                        {
                            text = text.Substring(5);
                        }
                        if (Prefix.Length > 0)
                        {
                            array[num] = Prefix + text;
                        }
                        else
                        {
                            array[num] = text;
                        }
                        num++;
                    }
                }
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            m_ErrorMessage = ex.Message.ToString();
            m_iError = ex.ErrorCode;
            array = new string[1];
            array[0] = "";
        }
        catch
        {
            m_ErrorMessage = "An unknown error occured.";
            m_iError = -1;
            array = new string[1];
            array[0] = "";
        }
        return array;
    }

    public string GetLastErrorMessage()
    {
        return m_ErrorMessage;
    }

    public int GetLastError()
    {
        return m_iError;
    }
    #endregion

    #region Destructor and Disposal Methods
    /// <summary>
    /// Dispose only sets this flag; it does not close m_entry, which only CloseObject does.
    /// </summary>
    private bool disposed = false;

    public void Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            disposed = true;
        }
    }
    #endregion
}
