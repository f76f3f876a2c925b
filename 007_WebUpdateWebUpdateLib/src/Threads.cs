/*
 * Downloads every server-listed file whose local copy is missing or older, on a worker thread, and
 * reports text and progress through two delegates. The constructor stores the server's entry list,
 * the target folder, the version name and the callbacks. Do first counts eligible entries with
 * GetNumberToUpdate, then walks the same list again with the same path and creation-time checks.
 * It fetches each eligible file through a ws_update.Update client and writes it under StartupPath.
 * Files whose path contains WEBUPDATE, or that name the two compression libraries, are fetched but
 * not written, except \WEBUPDATE.EXE itself.
 */
using System;
using System.IO;

namespace WebUpdate.WebUpdateLib
{
  public class Threads
  {
    /// <summary>
    /// Entries from the server; both loops cast each one to ws_update.UpdateInfos, so any other
    /// element type throws InvalidCastException.
    /// </summary>
    Object[] updates;
    WebUpdateLib.OutputDelegate outputDelegate;
    WebUpdateLib.ProgressDelegate progressDelegate;
    /// <summary>
    /// Joined to each filepath by plain string concatenation, not Path.Combine, so the separator
    /// must come from one side, as in a filepath like \WEBUPDATE.EXE.
    /// </summary>
    private string StartupPath = "";
    /// <summary>
    /// Version name sent with every GetFileCompressed request.
    /// </summary>
    private string version = "";


    public Threads(Object[] updates, string StartupPath, string version,
           WebUpdateLib.OutputDelegate outputDelegate,
           WebUpdateLib.ProgressDelegate progressDelegate)
    {
      this.updates = updates;
      this.StartupPath = StartupPath;
      this.version = version;
      this.outputDelegate = outputDelegate;
      this.progressDelegate = progressDelegate;
    }


    // This method will be called when the thread is started.
    public void Do()
    {
      int iTotal = this.GetNumberToUpdate();
      int iCurrent = 0;

      // A progress handler that throws is written to the console and swallowed, so it cannot stop
      // the download loop.
      try { progressDelegate.Invoke(0, iTotal); }
      catch (Exception ex) { Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace); }

      ws_update.Update myWsUpdate = new ws_update.Update();
      // The proxy is set only when port, server and user name are all non-blank; Int32.Parse
      // throws FormatException on a non-numeric port before any file is handled.
      if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer)
        && !String.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
      {
        System.Net.NetworkCredential myCredentials =
          new System.Net.NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);
        System.Net.WebProxy myProxy = new System.Net.WebProxy(Properties.Settings.Default.ProxyServer, Int32.Parse(Properties.Settings.Default.ProxyPort));
        myProxy.Credentials = myCredentials;
        myWsUpdate.Proxy = myProxy;
      }

      foreach (object update in updates)
      {
        ws_update.UpdateInfos updateInfos = (ws_update.UpdateInfos)update;
        // Entries with a colon or with . or .. segments are skipped silently; GetNumberToUpdate
        // skips them too, so they are not in iTotal.
        if (!IsBelowStartupPath(updateInfos.filepath)) continue;
        //file exists...
        if (File.Exists(StartupPath + updateInfos.filepath))
        {
          //Local File-Creationtime is smaller than needed
          if (!(File.GetCreationTimeUtc(StartupPath + updateInfos.filepath) < updateInfos.time.ToUniversalTime()))
          {
            // Reached when the local creation time is at or after the server time, e.g. a file
            // stamped 10:05 UTC by an earlier run against a server time of 10:00 UTC.
            continue;
          }
        }

        outputDelegate.Invoke(Properties.Resources.ResourceManager.GetString("Status.CurrentlyDownloading") + updateInfos.filepath + "' \r\n");

        try
        {
          // 900000 ms is fifteen minutes per request, set again on every iteration.
          myWsUpdate.Timeout = 900000;

          // Backslashes become forward slashes for the request path; the download happens before
          // the name filter below, so excluded files are still fetched.
          ws_update.UpdateInfos updateInfosCompressed = myWsUpdate.GetFileCompressed(version, updateInfos.filepath.Replace(@"\", "/"));


          // Dont touch this Files, if you want to be able to upgrade and downgrade this webupdateclient
          // Prob.:   File.Create will throw an IOException if file is used by another process and it cant be overwritten
          // Solution: Only try to overwrite it, if it is neccessary
          if ((updateInfos.filepath.ToUpper() == @"\WEBUPDATE.EXE".ToUpper()) ||
            (!updateInfos.filepath.ToUpper().Contains("WEBUPDATE".ToUpper()) &&
             (updateInfos.filepath.ToUpper() != @"\ICSharpCode.SharpZipLib.dll".ToUpper()) &&
               (updateInfos.filepath.ToUpper() != @"\COMPRESSIONEXTENSION.DLL".ToUpper())))
          {

            string sTempPath = StartupPath + updateInfos.filepath;
            // Removing the file name leaves the directory part; CreateDirectory failures are
            // ignored, and any real problem surfaces from File.Create in the outer catch.
            string sTempPath2 = sTempPath.Replace(Path.GetFileName(sTempPath), "");
            try
            {
              System.IO.Directory.CreateDirectory(sTempPath2);
            }
            catch { }

            // Null or empty content writes nothing, but the entry is still reported as installed
            // and counted in progress below.
            if (updateInfosCompressed.bin != null)
            {
              if (updateInfosCompressed.bin.Length > 0)
              {
                // File.Create truncates an existing file; both timestamps are then set to the
                // server time plus five minutes, so the creation-time test treats the file as
                // current on later runs.
                FileStream fout = File.Create(StartupPath + updateInfos.filepath);
                fout.Write(updateInfosCompressed.bin, 0, updateInfosCompressed.bin.Length);
                fout.Close();

                //dunno why, but seems that a file gets updated everytime, if the time isnt set
                File.SetCreationTimeUtc(StartupPath + updateInfos.filepath, updateInfosCompressed.time.ToUniversalTime().AddMinutes(5));
                File.SetLastWriteTimeUtc(StartupPath + updateInfos.filepath, updateInfosCompressed.time.ToUniversalTime().AddMinutes(5));
              }
            }
            outputDelegate.Invoke(Properties.Resources.ResourceManager.GetString("Status.UpdateFor") + updateInfos.filepath + "' @ " + updateInfos.time.ToUniversalTime() + Properties.Resources.ResourceManager.GetString("Status.Installed") + " \r\n");
            try
            {
              // iCurrent counts only entries that pass the name filter, while iTotal also includes
              // WebUpdate-named files, so progress can stay short of the total until the final
              // call.
              iCurrent++;
              progressDelegate.Invoke(iCurrent, iTotal);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace); }
          }
        }
        catch (Exception ex)
        {
          // The message begins with the Status.Error resource string, which
          // WebUpdateLib.UpdateText checks to raise its error event; the loop then moves to the
          // next entry.
          outputDelegate.Invoke(Properties.Resources.ResourceManager.GetString("Status.Error") + ex.Message + " \r\n");
        }
      }
      outputDelegate.Invoke("\r\n" + Properties.Resources.ResourceManager.GetString("Status.Finished") + " \r\n");


      // Reports total of total once the loop ends, whatever iCurrent reached.
      try { progressDelegate.Invoke(iTotal, iTotal); }
      catch (Exception ex) { Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace); }
    }

    /// <summary>
    /// Counts entries that pass the path check and are missing locally or older than the server
    /// time; unlike Do's write step, it does not exclude WebUpdate-named files.
    /// </summary>
    private int GetNumberToUpdate()
    {
      int iCount = 0;
      foreach (object update in updates)
      {
        ws_update.UpdateInfos updateInfos = (ws_update.UpdateInfos)update;
        if (!IsBelowStartupPath(updateInfos.filepath)) continue;

        //file exists...
        if (File.Exists(StartupPath + updateInfos.filepath))
        {
          //Local File-Creationtime is smaller than needed
          if (!(File.GetCreationTimeUtc(StartupPath + updateInfos.filepath) < updateInfos.time.ToUniversalTime()))
          {
            continue;
          }
        }

        iCount++;
      }

      return iCount;
    }

    /// <summary>
    /// Rejects null or empty paths, any colon, and any segment made only of spaces and dots.
    /// Example: \sub\..\x.dll splits into "", sub, .., x.dll; the empty first part is allowed, but
    /// .. trims to empty and returns false.
    /// </summary>
    private static bool IsBelowStartupPath(string filePath)
    {
      if (String.IsNullOrEmpty(filePath) || filePath.IndexOf(':') >= 0) return false;
      foreach (string sPart in filePath.Split('\\', '/'))
      {
        if (sPart.Length > 0 && sPart.Trim(' ', '.').Length == 0) return false;
      }
      return true;
    }



  }
}
