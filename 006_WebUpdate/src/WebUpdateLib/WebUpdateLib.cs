/*
 * Checks a web service for newer versions of an application's files, launches the separate
 * WebUpdateClient.exe to apply them, and can refresh the updater's own files in place. Each entry
 * point builds its own service proxy from the proxy settings and fetches the full list of
 * UpdateInfos, so calls share only the startup path and application name set in the constructor.
 * GetNumberToUpdate fills NumberToUpdate and FilesToUpdate, which StartWebUpdateClient's prompt
 * reads, so it should run first. StartUpdate applies updates on a background thread and reports
 * text and progress back through the public events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using WebUpdate.WebUpdateClient.ws_update;
using WebUpdate.WebUpdateClient;
using System.Net;
using Properties = WebUpdate.WebUpdateClient.Properties;

namespace WebUpdate.WebUpdateLib
{
    public class WebUpdateLib
    {
        #region Properties

        /// <summary>
        /// Every local path is built by plain concatenation of ApplicationStartupPath and the
        /// server's filepath, so the server paths are expected to begin with a separator, e.g.
        /// "C:\App" + "\bin\a.dll".
        /// </summary>
        public string ApplicationNameToUpdate { get; private set; }
        public string ApplicationStartupPath { get; private set; }

        /// <summary>
        /// Number of files that should be updated
        /// </summary>
        public int NumberToUpdate { get; private set; }
        /// <summary>
        /// Files that should be updated
        /// </summary>
        public string[] FilesToUpdate { get; private set; }
        #endregion

        public WebUpdateLib(string arg_sApplicationToUpdate, string arg_sApplicationStartupPath)
        {
            ApplicationNameToUpdate = arg_sApplicationToUpdate;
            ApplicationStartupPath = arg_sApplicationStartupPath;
        }

        /// <summary>
        /// Returns -1 when the service returns null, otherwise how many listed files are newer on
        /// the server than locally, excluding updater and compression files. It also sets
        /// NumberToUpdate and FilesToUpdate as a side effect.
        /// </summary>
        public int GetNumberToUpdate()
        {
            int num = 0;
            String appname = ApplicationNameToUpdate;
            if (String.IsNullOrEmpty(appname))
            {
                // An empty or null application name queries the service under the name "PUBLIC";
                // StartUpdate and Bootstrapper have no such fallback.
                appname = "PUBLIC";
            }
            Update WSUpdate = new Update();
            // A proxy is used only when port, server and username are all non-blank; password and
            // domain may be empty. A non-numeric port makes int.Parse throw FormatException.
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) &&
                    !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer) &&
                    !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
            {
                NetworkCredential cred
                        = new NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);

                WebProxy myproxy = new WebProxy(Properties.Settings.Default.ProxyServer, int.Parse(Properties.Settings.Default.ProxyPort));
                myproxy.Credentials = cred;
                WSUpdate.Proxy = myproxy;


            }
            Object[] UpdateInfo = WSUpdate.GetAllUpdateInfosCompressed(appname);
            if (UpdateInfo == null)
            {
                return -1;
            }
            StringCollection updateStringList = new StringCollection();
            foreach (Object UpdateData in UpdateInfo)
            {
                UpdateInfos _UpdateInfo = (UpdateInfos)UpdateData;

                // A file is up to date when its local creation time in UTC is at or after the
                // server time, e.g. local 10:05 UTC versus server 10:00 UTC is skipped. A missing
                // local file always counts as needing an update.
                if (File.Exists(ApplicationStartupPath + _UpdateInfo.filepath))
                {
                    if (File.GetCreationTimeUtc(ApplicationStartupPath + _UpdateInfo.filepath) >= _UpdateInfo.time.ToUniversalTime())
                    {
                        continue;
                    }
                }
                // Case-insensitive substring tests: paths containing COMPRESSIONEXTENSION.DLL,
                // ICSharpCode.SharpZipLib.dll or WEBUPDATE are not counted, so
                // "\WebUpdateClient.exe" never appears in FilesToUpdate; those files are handled
                // by Bootstrapper instead.
                if (_UpdateInfo.filepath.ToUpper().IndexOf("COMPRESSIONEXTENSION.DLL".ToUpper()) == -1)
                {
                    if (_UpdateInfo.filepath.ToUpper().IndexOf("ICSharpCode.SharpZipLib.dll".ToUpper()) == -1)
                    {
                        if (!(_UpdateInfo.filepath.ToUpper().Contains("WEBUPDATE".ToUpper())))
                        {
                            num++;
                            // Each entry reads "filepath, time", e.g. "\bin\a.dll, <server time>",
                            // in the order the service returned them.
                            updateStringList.Add(String.Format("{0}, {1}", _UpdateInfo.filepath, _UpdateInfo.time));
                        }
                    }
                }
            }
            NumberToUpdate = num;
            if (num > 0)
            {
                FilesToUpdate = new String[num];
                updateStringList.CopyTo(FilesToUpdate, 0);
            }
            else
            {
                // Callers must check NumberToUpdate or the return value before reading
                // FilesToUpdate, because it is null when nothing is pending.
                FilesToUpdate = null;
            }
            return num;
        }

        #region MsgBox delegates
        public delegate DialogResult YesNoMessageBoxDelegate(string arg_sCaption, string arg_sMessage);
        public delegate void ShowMessageBoxDelegate(string arg_sCaption, string arg_sMessage, MessageBoxIcon arg_icon);

        /// <summary>
        /// Both events are optional; without a YesNo subscriber the prompt counts as Yes, and
        /// without a ShowMessageBox subscriber messages are simply dropped.
        /// </summary>
        public event YesNoMessageBoxDelegate YesNoMessageBoxEvent;
        public event ShowMessageBoxDelegate ShowMessageBoxEvent;
        #endregion

        /// <summary>
        /// With this Method, the WebUpdateClient will be started
        /// </summary>
        /// <param name="arg_bUnattended">
        /// <Value = true> WebUpdate should run in unattended mode. The user will not be asked.</Value>
        /// </param>
        /// <returns>Returns if WebUpdateClient exe was started</returns>
        public bool StartWebUpdateClient(Boolean arg_bUnattended)
        {
            // In attended mode the updater files are not refreshed first; only unattended mode
            // calls Bootstrapper before launching.
            if (!arg_bUnattended)
            {
                DialogResult msgBox = DialogResult.Yes;
                if (YesNoMessageBoxEvent != null)
                {
                    // The message embeds NumberToUpdate, so it shows 0 unless GetNumberToUpdate
                    // was called beforehand.
                    msgBox = YesNoMessageBoxEvent.Invoke(Properties.Resources.MsgBox_UpdateAvail_Cpt,
                        Properties.Resources.MsgBox_UpdateAvail_Msg1 +
                        ApplicationStartupPath + "\r\n" +
                        Properties.Resources.MsgBox_UpdateAvail_Msg2 +
                        NumberToUpdate +
                        Properties.Resources.MsgBox_UpdateAvail_Msg3 +
                        "\r\n" +
                        Properties.Resources.MsgBox_UpdateAvail_Msg4);
                }

                if (msgBox == DialogResult.Yes)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        // The warning is shown before the client is launched; the method does not
                        // wait for the user to exit the application.
                        ShowMessageBoxEvent.Invoke(Properties.Resources.MsgBox_PleaseExit_Cpt,
                            Properties.Resources.MsgBox_PleaseExit_Msg, MessageBoxIcon.Warning);
                    }
                    ProcessStartInfo StartWebUpdate = new ProcessStartInfo();
                    // The client is launched from the application's own startup folder, with that
                    // folder as working directory; Process.Start throws if the executable is
                    // missing there.
                    StartWebUpdate.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
                    StartWebUpdate.Arguments = "version " + ApplicationNameToUpdate;
                    StartWebUpdate.UseShellExecute = true;
                    StartWebUpdate.WorkingDirectory = ApplicationStartupPath;
                    Process.Start(StartWebUpdate);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Runs silently so no message boxes appear, and refreshes the updater's own files
                // before the client executable is started.
                Bootstrapper(true);

                //start webupdate client
                ProcessStartInfo StartWebUpdate = new ProcessStartInfo();
                StartWebUpdate.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
                // The leading "unattended" argument is the only difference from the attended
                // launch arguments.
                StartWebUpdate.Arguments = "unattended version " + ApplicationNameToUpdate;
                StartWebUpdate.UseShellExecute = true;
                StartWebUpdate.WorkingDirectory = ApplicationStartupPath;
                Process.Start(StartWebUpdate);
                return true;
            }
        }

        #region delegates f√ºr Textausgabe & Progressbar
        public delegate void OutputDelegate(string arg_sAppendText);
        public delegate void ProgressDelegate(int arg_iCurrent, int arg_iTotal);

        /// <summary>
        /// fired when something interesting happens and is used for logging purposes
        /// </summary>
        public event OutputDelegate UpdateTextEvent;
        /// <summary>
        /// Raised in addition to UpdateTextEvent, only for lines that begin with the localized
        /// Status_Error text.
        /// </summary>
        public delegate void ErrorOccuredDelegate(String arg_sMessage);
        public event ErrorOccuredDelegate ErrorOccuredEvent;
        /// <summary>
        /// fired when the progress bar should be updated
        /// </summary>
        public event ProgressDelegate UpdateProgressEvent;
        #endregion


        /// <summary>
        /// Starts the update of the defined application
        /// </summary>
        /// <returns>numer of files to update</returns>
        public int StartUpdate()
        {
            // Unlike GetNumberToUpdate, this applies no filtering and no "PUBLIC" fallback; the
            // count returned is every entry from the service.
            WebUpdate.WebUpdateClient.ws_update.Update WSUpdate = new Update();
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) &&
                    !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer) &&
                    !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
            {
                NetworkCredential cred
                        = new NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);

                WebProxy myproxy = new WebProxy(Properties.Settings.Default.ProxyServer, int.Parse(Properties.Settings.Default.ProxyPort));
                myproxy.Credentials = cred;
                WSUpdate.Proxy = myproxy;
            }

            object[] UpdateInfo = WSUpdate.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);
            if (UpdateInfo == null)
            {
                if (ShowMessageBoxEvent != null)
                {
                    ShowMessageBoxEvent.Invoke(null,
                        Properties.Resources.MsgBox_InvalidConfig_Msg,
                        MessageBoxIcon.None);
                }
                // Both the null and the empty-list case return 0, so the return value alone cannot
                // tell a configuration problem from having no updates.
                return 0;
            }
            if (UpdateInfo.Length == 0)
            {
                if (ShowMessageBoxEvent != null)
                {
                    ShowMessageBoxEvent.Invoke(null,
                        Properties.Resources.MsgBox_NoUpdateAvail_Msg,
                        MessageBoxIcon.None);
                }
                return 0;
            }
            // Private wrappers are passed instead of the events themselves, so the events are read
            // at each call and subscribers added after StartUpdate returns still receive output.
            OutputDelegate handler_OutputOutput = new OutputDelegate(UpdateText);
            ProgressDelegate handler_Progress = new ProgressDelegate(UpdateProgress);
            Threads updateThreads = new Threads(UpdateInfo, ApplicationStartupPath, ApplicationNameToUpdate, handler_OutputOutput, handler_Progress);
            Thread ApplyThread = new Thread(new System.Threading.ThreadStart(updateThreads.Do));
            // The thread is started and not joined, so StartUpdate returns while the update is
            // still running; completion can only be observed through the events.
            ApplyThread.Start();

            return UpdateInfo.Length;
        }

        private void UpdateText(String appendText)
        {
            if (UpdateTextEvent != null)
            {
                UpdateTextEvent.Invoke(appendText);
            }
            if (ErrorOccuredEvent != null)
            {
                // An error line such as Status_Error followed by details raises both
                // UpdateTextEvent and ErrorOccuredEvent; other lines raise only UpdateTextEvent.
                if (appendText.StartsWith(Properties.Resources.Status_Error))
                {
                    ErrorOccuredEvent.Invoke(appendText);
                }
            }
        }

        private void UpdateProgress(Int32 current, Int32 total)
        {
            if (UpdateProgressEvent != null)
            {
                UpdateProgressEvent.Invoke(current, total);
            }
        }

        /// <summary>
        /// Updates the Webupdateclient.
        /// </summary>
        /// <param name="bSilent">if <Value=true> no message boxes are shown</Value></param>
        public void Bootstrapper(Boolean bSilent)
        {
            // Downloads only the updater's own files, those whose path contains WEBUPDATE, writing
            // them directly into the startup folder.
            WebUpdate.WebUpdateClient.ws_update.Update WSUpdate = new Update();
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyPort) &&
                !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyServer) &&
                !string.IsNullOrWhiteSpace(Properties.Settings.Default.ProxyUsername))
            {
                NetworkCredential cred
                        = new NetworkCredential(Properties.Settings.Default.ProxyUsername, Properties.Settings.Default.ProxyUserpassword, Properties.Settings.Default.ProxyUserdomain);

                WebProxy myproxy = new WebProxy(Properties.Settings.Default.ProxyServer, int.Parse(Properties.Settings.Default.ProxyPort));
                myproxy.Credentials = cred;
                WSUpdate.Proxy = myproxy;
            }

            object[] UpdateInfo = WSUpdate.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);

            if (UpdateInfo == null)
            {
                if (!bSilent)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent.Invoke(null,
                            Properties.Resources.MsgBox_InvalidConfig_Msg,
                            MessageBoxIcon.None);
                    }
                }
                return;
            }
            if (UpdateInfo.Length == 0)
            {
                if (!bSilent)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent.Invoke(null,
                            Properties.Resources.MsgBox_NoUpdateAvail_Msg,
                            MessageBoxIcon.None);
                    }
                }
                return;
            }
            foreach (Object UpdateData in UpdateInfo)
            {
                UpdateInfos _UpdateInfo = (UpdateInfos)UpdateData;

                // The exact path "\WEBUPDATE.EXE" in any letter case is skipped, while names like
                // "\WebUpdateClient.exe" pass both tests and are downloaded.
                if (_UpdateInfo.filepath.ToUpper() != "\\WEBUPDATE.EXE".ToUpper())
                {
                    if (_UpdateInfo.filepath.ToUpper().Contains("WebUpdate".ToUpper()))
                    {

                        if (File.Exists(ApplicationStartupPath + _UpdateInfo.filepath))
                        {
                            if (File.GetCreationTimeUtc(ApplicationStartupPath + _UpdateInfo.filepath) >= _UpdateInfo.time.ToUniversalTime())
                            {
                                continue;
                            }
                        }

                        try
                        {
                            // Rejects server paths that resolve outside the startup folder, e.g.
                            // "\..\x.dll".
                            if (!IsInsideStartupPath(ApplicationStartupPath + _UpdateInfo.filepath))
                            {
                                continue;
                            }

                            // The service call takes forward slashes, so "\sub\a.dll" is requested
                            // as "/sub/a.dll".
                            UpdateInfos tmpFile = WSUpdate.GetFileCompressed(ApplicationNameToUpdate, _UpdateInfo.filepath.Replace("\\", "/"));

                            // File.Create overwrites any existing file; an exception while
                            // fetching or writing one file skips to the next entry without
                            // reporting it.
                            FileStream fs = File.Create(ApplicationStartupPath + _UpdateInfo.filepath);
                            fs.Write(tmpFile.bin, 0, tmpFile.bin.Length);
                            fs.Close();
                            //to avoid conflicts of C# time and Windows time, we add 5 minutes
                            File.SetCreationTimeUtc(ApplicationStartupPath + _UpdateInfo.filepath, tmpFile.time.AddMinutes(5));
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths to full form and requires the candidate to lie within the base
        /// folder, comparing without regard to case.
        /// </summary>
        private bool IsInsideStartupPath(string arg_sPath)
        {
            // An empty or null startup path falls back to the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(ApplicationStartupPath) ? "." : ApplicationStartupPath);
            // The trailing separator stops "C:\App" from matching "C:\AppOld\x.dll"; with it the
            // base is "C:\App\", which only real children start with.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(arg_sPath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
