/*
 * Lets a host application check a server for newer files, ask the user, and either start the
 * external WebUpdateClient.exe or run the download in process. GetNumberToUpdate fetches the
 * server's entry list and fills NumberToUpdate and FilesToUpdate, which StartWebUpdateClient's
 * prompt then shows. StartUpdate hands the list to a Threads worker on a new thread and relays its
 * text and progress through UpdateText and UpdateProgress. Bootstrapper refreshes WebUpdate-named
 * files synchronously. Each server call builds its own ws_update.Update client with the same
 * optional proxy settings, and the host hears back only through five delegate events held in
 * private fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Diagnostics;

namespace WebUpdate.WebUpdateLib
{
  public class WebUpdateLib
  {

    /// <summary>
    /// Returns the user's choice; when no handler is attached, StartWebUpdateClient treats the
    /// answer as Yes.
    /// </summary>
    public delegate DialogResult YesNoMessageBoxDelegate(string arg_sCaption, string arg_sMessage);
    private YesNoMessageBoxDelegate myYesNoMessageBoxDelegate = null;

    /// <summary>
    /// Used for the exit warning and for the invalid-config and no-update notices, which pass a
    /// null caption.
    /// </summary>
    public delegate void ShowMessageBoxDelegate(string arg_sCaption, string arg_sMessage, MessageBoxIcon arg_icon);
    private ShowMessageBoxDelegate myShowMessageBoxDelegate = null;

    public delegate void OutputDelegate(string arg_sAppendText);
    private OutputDelegate myOutputDelegate = null;

    /// <summary>
    /// Raised by UpdateText only for worker messages that begin with the Status.Error resource
    /// string.
    /// </summary>
    public delegate void ErrorOccuredDelegate(string arg_sMessage);
    private ErrorOccuredDelegate myErrorOccuredDelegate = null;

    /// <summary>
    /// Receives (current, total) from the worker; Threads.Do reports 0 of total first and total of
    /// total last.
    /// </summary>
    public delegate void ProgressDelegate(int arg_iCurrent, int arg_iTotal);
    private ProgressDelegate myProgressDelegate = null;

    /// <summary>
    /// Sent to the server and passed to WebUpdateClient.exe; GetNumberToUpdate substitutes PUBLIC
    /// when it is empty, the other methods send it as is.
    /// </summary>
    public string ApplicationNameToUpdate { get; private set; }
    /// <summary>
    /// Local root; entry paths are appended by concatenation, so entry paths carry their own
    /// leading separator.
    /// </summary>
    public string ApplicationStartupPath { get; private set; }

    /// <summary>
    /// Set only by GetNumberToUpdate and stays 0 until that method gets a list from the server.
    /// </summary>
    public int NumberToUpdate { get; private set; }
    /// <summary>
    /// Each item is formatted "path, time"; null when no entry qualifies, and unchanged when the
    /// server returns null.
    /// </summary>
    public string[] FilesToUpdate { get; private set; }


    public WebUpdateLib(string arg_sApplicationToUpdate, string arg_sApplicationStartupPath)
    {
      ApplicationNameToUpdate = arg_sApplicationToUpdate;
      ApplicationStartupPath = arg_sApplicationStartupPath;
    }

    public int GetNumberToUpdate()
    {
      int iCount = 0;
      // The PUBLIC fallback applies to this query only.
      string sVersion = ApplicationNameToUpdate;
      if (String.IsNullOrEmpty(sVersion)) sVersion = "PUBLIC";

      ws_update.Update myWsUpdate = new ws_update.Update();
      if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer)
        && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
      {
        System.Net.NetworkCredential myCredentials =
          new System.Net.NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);
        System.Net.WebProxy myProxy = new System.Net.WebProxy(Properties.Settings.Default.ProxyServer, Int32.Parse(Properties.Settings.Default.ProxyPort));
        myProxy.Credentials = myCredentials;
        myWsUpdate.Proxy = myProxy;
      }

      object[] GetAllUpdateInfosCompressed = myWsUpdate.GetAllUpdateInfosCompressed(sVersion);
      // -1 separates a null list from zero eligible files; NumberToUpdate and FilesToUpdate keep
      // their previous values in that case.
      if (GetAllUpdateInfosCompressed == null) { return -1; }

      StringCollection dFiles = new StringCollection();
      foreach (object update in GetAllUpdateInfosCompressed)
      {
        ws_update.UpdateInfos updateInfos = (ws_update.UpdateInfos)update;
        if (!IsBelowStartupPath(updateInfos.filepath)) continue;

        //file exists...
        if (File.Exists(ApplicationStartupPath + updateInfos.filepath))
        {
          //Local File-Creationtime is smaller than needed
          if (!(File.GetCreationTimeUtc(ApplicationStartupPath + updateInfos.filepath) < updateInfos.time.ToUniversalTime()))
          {
            continue;
          }
        }

        // Any path containing WEBUPDATE, including WebUpdate.exe, or either library name anywhere
        // in it is left out, e.g. \Lib\ICSharpCode.SharpZipLib.dll, so the count covers only the
        // other files.
        int iPos1 = updateInfos.filepath.ToUpper().IndexOf("COMPRESSIONEXTENSION.DLL".ToUpper());
        int iPos2 = updateInfos.filepath.ToUpper().IndexOf("ICSharpCode.SharpZipLib.dll".ToUpper());
        bool bPos3 = (updateInfos.filepath.ToUpper().Contains("WEBUPDATE".ToUpper()));

        if (iPos1 == -1 && iPos2 == -1 && bPos3 == false)
        {
          iCount++;
          dFiles.Add(string.Format("{0}, {1}", updateInfos.filepath, updateInfos.time));
        }
      }
      NumberToUpdate = iCount;

      if (iCount > 0)
      {
        // The array is sized to iCount, which equals the number of strings added to dFiles.
        FilesToUpdate = new String[iCount];
        dFiles.CopyTo(FilesToUpdate, 0);
      }
      else
      {
        FilesToUpdate = null;
      }

      return iCount;
    }

   public event YesNoMessageBoxDelegate YesNoMessageBoxEvent
    {
      // Combines the new handler with a snapshot and retries whenever another thread replaced the
      // field between the read and CompareExchange, so concurrent subscriptions are not lost; the
      // other four events use the same loop.
      add
      {
        YesNoMessageBoxDelegate oldhandler;
        YesNoMessageBoxDelegate currenthandler = myYesNoMessageBoxDelegate;
        do
        {
          oldhandler = currenthandler;
          YesNoMessageBoxDelegate newhandler = (YesNoMessageBoxDelegate)Delegate.Combine(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<YesNoMessageBoxDelegate>(ref myYesNoMessageBoxDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
      // Same retry loop with Delegate.Remove; removing a handler that is not attached leaves the
      // list unchanged.
      remove
      {
        YesNoMessageBoxDelegate oldhandler;
        YesNoMessageBoxDelegate currenthandler = myYesNoMessageBoxDelegate;
        do
        {
          oldhandler = currenthandler;
          YesNoMessageBoxDelegate newhandler = (YesNoMessageBoxDelegate)Delegate.Remove(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<YesNoMessageBoxDelegate>(ref myYesNoMessageBoxDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
    }

   public event ShowMessageBoxDelegate ShowMessageBoxEvent
   {
     add
     {
       ShowMessageBoxDelegate oldhandler;
       ShowMessageBoxDelegate currenthandler = myShowMessageBoxDelegate;
       do
       {
         oldhandler = currenthandler;
         ShowMessageBoxDelegate newhandler = (ShowMessageBoxDelegate)Delegate.Combine(oldhandler, value);
         currenthandler = System.Threading.Interlocked.CompareExchange<ShowMessageBoxDelegate>(ref myShowMessageBoxDelegate, newhandler, oldhandler);
       } while (currenthandler != oldhandler);
     }
     remove
     {
       ShowMessageBoxDelegate oldhandler;
       ShowMessageBoxDelegate currenthandler = myShowMessageBoxDelegate;
       do
       {
         oldhandler = currenthandler;
         ShowMessageBoxDelegate newhandler = (ShowMessageBoxDelegate)Delegate.Remove(oldhandler, value);
         currenthandler = System.Threading.Interlocked.CompareExchange<ShowMessageBoxDelegate>(ref myShowMessageBoxDelegate, newhandler, oldhandler);
       } while (currenthandler != oldhandler);
     }
   }

    /// <summary>
    /// Returns true when the client was launched and false when the user answered anything but Yes.
    /// Only the unattended path runs Bootstrapper(true) first, synchronously, so WebUpdate-named
    /// files are refreshed before the client starts.
    /// </summary>
    public bool StartWebUpdateClient(bool arg_bUnattended)
    {

      if (!arg_bUnattended)
      {
        // Defaults to Yes, so a host without a YesNo handler goes straight to the launch.
        DialogResult result = DialogResult.Yes;
        if (myYesNoMessageBoxDelegate != null)
        {
          // NumberToUpdate comes from the last GetNumberToUpdate call, 0 if none was made.
          result = myYesNoMessageBoxDelegate.Invoke(Properties.Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Cpt"), Properties.Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg1") + ApplicationStartupPath + "\r\n" + Properties.Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg2") + NumberToUpdate + Properties.Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg3") + "\r\n" + Properties.Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg4"));
        }

        if (result == DialogResult.Yes)
        {
          if (myShowMessageBoxDelegate != null)
          {
            // The warning comes before the process starts; a handler that blocks delays the launch
            // until it returns.
            myShowMessageBoxDelegate.Invoke(Properties.Resources.ResourceManager.GetString("MsgBox.PleaseExit.Cpt"), Properties.Resources.ResourceManager.GetString("MsgBox.PleaseExit.Msg"), MessageBoxIcon.Warning);
          }

          ProcessStartInfo oStartInfo = new ProcessStartInfo();
          // The client is looked for in ApplicationStartupPath; exceptions from Process.Start
          // propagate to the caller.
          oStartInfo.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
          oStartInfo.Arguments = "version " + ApplicationNameToUpdate;
          oStartInfo.UseShellExecute = true;
          oStartInfo.WorkingDirectory = ApplicationStartupPath;
          Process.Start(oStartInfo);

          return true;
        }
        else { return false; }
      }
      else
      {

        Bootstrapper(true);

        ProcessStartInfo oStartInfo = new ProcessStartInfo();
        oStartInfo.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
        // Same launch as above, with the word unattended added in front of the version arguments.
        oStartInfo.Arguments = "unattended version " + ApplicationNameToUpdate;
        oStartInfo.UseShellExecute = true;
        oStartInfo.WorkingDirectory = ApplicationStartupPath;
        Process.Start(oStartInfo);

        return true;
      }

    }

    public event OutputDelegate UpdateTextEvent
    {
      add
      {
        OutputDelegate oldhandler;
        OutputDelegate currenthandler = myOutputDelegate;
        do
        {
          oldhandler = currenthandler;
          OutputDelegate newhandler = (OutputDelegate)Delegate.Combine(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<OutputDelegate>(ref myOutputDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
      remove
      {
        OutputDelegate oldhandler;
        OutputDelegate currenthandler = myOutputDelegate;
        do
        {
          oldhandler = currenthandler;
          OutputDelegate newhandler = (OutputDelegate)Delegate.Remove(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<OutputDelegate>(ref myOutputDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
    }

    public event ErrorOccuredDelegate ErrorOccuredEvent
    {
      add
      {
        ErrorOccuredDelegate oldhandler;
        ErrorOccuredDelegate currenthandler = myErrorOccuredDelegate;
        do
        {
          oldhandler = currenthandler;
          ErrorOccuredDelegate newhandler = (ErrorOccuredDelegate)Delegate.Combine(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<ErrorOccuredDelegate>(ref myErrorOccuredDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
      remove
      {
        ErrorOccuredDelegate oldhandler;
        ErrorOccuredDelegate currenthandler = myErrorOccuredDelegate;
        do
        {
          oldhandler = currenthandler;
          ErrorOccuredDelegate newhandler = (ErrorOccuredDelegate)Delegate.Remove(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<ErrorOccuredDelegate>(ref myErrorOccuredDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
    }

    public event ProgressDelegate UpdateProgressEvent
    {
      add
      {
        ProgressDelegate oldhandler;
        ProgressDelegate currenthandler = myProgressDelegate;
        do
        {
          oldhandler = currenthandler;
          ProgressDelegate newhandler = (ProgressDelegate)Delegate.Combine(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<ProgressDelegate>(ref myProgressDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
      remove
      {
        ProgressDelegate oldhandler;
        ProgressDelegate currenthandler = myProgressDelegate;
        do
        {
          oldhandler = currenthandler;
          ProgressDelegate newhandler = (ProgressDelegate)Delegate.Remove(oldhandler, value);
          currenthandler = System.Threading.Interlocked.CompareExchange<ProgressDelegate>(ref myProgressDelegate, newhandler, oldhandler);
        } while (currenthandler != oldhandler);
      }
    }

    /// <summary>
    /// Returns the number of entries the server listed, not the number that will be downloaded, and
    /// 0 after a notice for a null or empty list. It returns at once; text and progress then arrive
    /// through the events, raised on the worker thread.
    /// </summary>
    public int StartUpdate()
    {
      ws_update.Update myWsUpdate = new ws_update.Update();
      if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer)
        && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
      {
        System.Net.NetworkCredential myCredentials =
          new System.Net.NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);
        System.Net.WebProxy myProxy = new System.Net.WebProxy(Properties.Settings.Default.ProxyServer, Int32.Parse(Properties.Settings.Default.ProxyPort));
        myProxy.Credentials = myCredentials;
        myWsUpdate.Proxy = myProxy;
      }

      // Sends ApplicationNameToUpdate unchanged, without the PUBLIC fallback used by
      // GetNumberToUpdate.
      object[] GetAllUpdateInfosCompressed = myWsUpdate.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);
      if (GetAllUpdateInfosCompressed == null)
      {
        if (myShowMessageBoxDelegate != null)
        {
          {
            myShowMessageBoxDelegate.Invoke(null, Properties.Resources.ResourceManager.GetString("MsgBox.InvalidConfig.Msg"), MessageBoxIcon.None);
          }
        }
        return 0;
      } else
      {
        if (GetAllUpdateInfosCompressed.Length == 0)
        {
          if (myShowMessageBoxDelegate != null)
          {
            myShowMessageBoxDelegate.Invoke(null, Properties.Resources.ResourceManager.GetString("MsgBox.NoUpdateAvail.Msg"), MessageBoxIcon.None);
          }
          return 0;
        }
        // The worker gets wrappers, not the fields themselves; the wrappers read the fields at
        // each call, so handlers added or removed after the start still take effect.
        Threads _threads = new Threads(GetAllUpdateInfosCompressed, ApplicationStartupPath, ApplicationNameToUpdate, new OutputDelegate(UpdateText), new ProgressDelegate(UpdateProgress));
        // The thread is not marked as background, so it keeps the process alive until Do finishes.
        System.Threading.Thread newThread = new System.Threading.Thread(new System.Threading.ThreadStart(_threads.Do));
        newThread.Start();

        return GetAllUpdateInfosCompressed.Length;
      }
    }

    /// <summary>
    /// Forwards every message, then also raises ErrorOccuredEvent when the text starts with the
    /// Status.Error string that Threads.Do writes for a caught exception.
    /// </summary>
    private void UpdateText(string appendText)
    {
      if (myOutputDelegate != null)
      {
        myOutputDelegate.Invoke(appendText);
      }

      if (myErrorOccuredDelegate != null && appendText.StartsWith(Properties.Resources.ResourceManager.GetString("Status.Error")))
      {
        myErrorOccuredDelegate.Invoke(appendText);
      }
    }

    /// <summary>
    /// Same rules as Threads.IsBelowStartupPath; e.g. C:\x.dll fails on the colon, and \a\.\b fails
    /// on the dot-only segment.
    /// </summary>
    private static bool IsBelowStartupPath(string arg_sFilePath)
    {
      if (String.IsNullOrEmpty(arg_sFilePath) || arg_sFilePath.IndexOf(':') >= 0) return false;
      foreach (string sPart in arg_sFilePath.Split('\\', '/'))
      {
        if (sPart.Length > 0 && sPart.Trim(' ', '.').Length == 0) return false;
      }
      return true;
    }

    /// <summary>
    /// Relays to UpdateProgressEvent; updates are dropped while nobody is subscribed.
    /// </summary>
    private void UpdateProgress(int current, int total)
    {
      if (myProgressDelegate != null)
      {
        myProgressDelegate.Invoke(current, total);
      }
    }

    /// <summary>
    /// This method trys to download and overwrite the WebUpdate files (all but WebUpdate.exe itself).
    /// Why? Because if there is a new version of the WebUpdate it is often not able to download itself.
    /// (Mostly because file is locked)
    /// </summary>
    /// <param name="bSilent">If true, no message boxes are shown.</param>
    public void Bootstrapper(bool bSilent)
    {
      ws_update.Update myWsUpdate = new ws_update.Update();
      if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer)
        && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
      {
        System.Net.NetworkCredential myCredentials =
          new System.Net.NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);
        System.Net.WebProxy myProxy = new System.Net.WebProxy(Properties.Settings.Default.ProxyServer, Int32.Parse(Properties.Settings.Default.ProxyPort));
        myProxy.Credentials = myCredentials;
        myWsUpdate.Proxy = myProxy;
      }

      object[] GetAllUpdateInfosCompressed = myWsUpdate.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);
      if (GetAllUpdateInfosCompressed == null)
      {
        // bSilent suppresses only these two notices; with no handler attached, nothing is shown
        // either way.
        if (!bSilent && myShowMessageBoxDelegate != null)
        {
          {
            myShowMessageBoxDelegate.Invoke(null, Properties.Resources.ResourceManager.GetString("MsgBox.InvalidConfig.Msg"), MessageBoxIcon.None);
          }
        }
        return;
      }
      else
      {
        if (GetAllUpdateInfosCompressed.Length == 0)
        {
          if (!bSilent && myShowMessageBoxDelegate != null)
          {
            myShowMessageBoxDelegate.Invoke(null, Properties.Resources.ResourceManager.GetString("MsgBox.NoUpdateAvail.Msg"), MessageBoxIcon.None);
          }
          return;
        }
        else
        {
          foreach (object update in GetAllUpdateInfosCompressed)
          {
            ws_update.UpdateInfos updateInfos = (ws_update.UpdateInfos)update;
            // Picks only paths that contain WEBUPDATE and are not exactly \WEBUPDATE.EXE, e.g.
            // \WebUpdateClient.exe; Threads.Do writes \WEBUPDATE.EXE but skips these.
            if (IsBelowStartupPath(updateInfos.filepath) &&
              (updateInfos.filepath.ToUpper() != @"\WEBUPDATE.EXE".ToUpper()) &&
              (updateInfos.filepath.ToUpper().Contains("WebUpdate".ToUpper())))
            {
              //file exists...
              if (File.Exists(ApplicationStartupPath + updateInfos.filepath))
              {
                //Local File-Creationtime is smaller than needed
                if (!(File.GetCreationTimeUtc(ApplicationStartupPath + updateInfos.filepath) < updateInfos.time.ToUniversalTime()))
                {
                  // Skipped when the local creation time is at or after the server time, the same
                  // test GetNumberToUpdate uses.
                  continue;
                }
              }
              try
              {
                // Any failure in the download or the write, including a locked file, is swallowed,
                // and the loop goes on to the next entry.
                ws_update.UpdateInfos updateInfosCompressed = myWsUpdate.GetFileCompressed(ApplicationNameToUpdate, updateInfos.filepath.Replace(@"\", "/"));

                // File.Create truncates the old file; the timestamps are then set to the server
                // time plus five minutes, as in Threads.Do, so the next run sees the file as
                // current.
                FileStream fout = File.Create(ApplicationStartupPath + updateInfos.filepath);
                fout.Write(updateInfosCompressed.bin, 0, updateInfosCompressed.bin.Length);
                fout.Close();

                //dunno why, but seems that a file gets updated everytime, if the time isnt set
                File.SetCreationTimeUtc(ApplicationStartupPath + updateInfos.filepath, updateInfosCompressed.time.AddMinutes(5));
                File.SetLastWriteTimeUtc(ApplicationStartupPath + updateInfos.filepath, updateInfosCompressed.time.AddMinutes(5));
              }
              catch
              {

              }
            }
          }
        }
      }
    }
  }
}
