/*
 * Checks a web update service for newer files of a named application and either counts them,
 * downloads the updater's own files, or hands the full update to a background worker or to a
 * separate WebUpdateClient.exe process. Each public entry point builds its own Update service
 * client, applies the proxy from Settings when one is configured, and fetches the server's file
 * list with GetAllUpdateInfosCompressed. GetNumberToUpdate fills NumberToUpdate and FilesToUpdate,
 * and StartWebUpdateClient reads NumberToUpdate for its prompt, so GetNumberToUpdate is meant to
 * run first. UI interaction goes only through the public events, so the class itself shows no
 * forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using WebUpdate.BootStrap.Properties;
using WebUpdate.BootStrap.ws_update;

namespace WebUpdate.WebUpdateLib
{
    public class WebUpdateLib
    {
        public string ApplicationNameToUpdate { get; private set; }
        public string ApplicationStartupPath { get; private set; }
        /// <summary>
        /// Set only by GetNumberToUpdate; stays 0 until that method has run, and keeps its old
        /// value when that method returns -1.
        /// </summary>
        public int NumberToUpdate { get; private set; }
        /// <summary>
        /// Each entry reads "filepath, time", e.g. "\Bin\App.dll, &lt;server time&gt;"; null when
        /// the last count was zero.
        /// </summary>
        public String[] FilesToUpdate { get; private set; }

        public delegate DialogResult YesNoMessageBoxDelegate(String arg_sCaption, String arg_sMessage);
        public delegate void ShowMessageBoxDelegate(String arg_sCaption, String arg_sMessage, MessageBoxIcon arg_icon);
        public delegate void OutputDelegate(String arg_sAppendText);
        public delegate void ErrorOccuredDelegate(String arg_sMessage);
        public delegate void ProgressDelegate(int arg_iCurrent, int arg_iTotal);

        public WebUpdateLib(String arg_sApplicationToUpdate, String arg_sApplicationStartupPath)
        {
            ApplicationNameToUpdate = arg_sApplicationToUpdate;
            ApplicationStartupPath = arg_sApplicationStartupPath;
        }

        public int GetNumberToUpdate()
        {
            int count = 0;

            String sAppName = ApplicationNameToUpdate;
            // A null or empty name is replaced here only; StartUpdate and Bootstrapper send
            // ApplicationNameToUpdate unchanged.
            if (String.IsNullOrEmpty(sAppName))
            {
                sAppName = "PUBLIC";
            }

            var client = new Update();
            // check if proxy is configured
            System.Net.NetworkCredential credential;
            System.Net.WebProxy webproxy;
            // The proxy is used only when port, server and username are all non-blank; password
            // and domain may be empty, and a non-numeric ProxyPort makes Int32.Parse throw a
            // FormatException out of the method.
            if (!string.IsNullOrWhiteSpace(Settings.Default.ProxyPort) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyServer) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyUsername))
            {
                // configure proxy
                credential = new System.Net.NetworkCredential(Settings.Default.ProxyUsername, Settings.Default.ProxyUserpassword, Settings.Default.ProxyUserdomain);
                webproxy = new System.Net.WebProxy(Settings.Default.ProxyServer, Int32.Parse(Settings.Default.ProxyPort));
                webproxy.Credentials = credential;
                client.Proxy = webproxy;
            }
            // call webservice
            object[] infos = client.GetAllUpdateInfosCompressed(sAppName);
            // -1 tells callers the service knows no such application, unlike 0, which means
            // nothing is newer.
            if (infos == null)
            {
                // app not found
                return -1;
            }

            var sCol = new System.Collections.Specialized.StringCollection();
            // The server path is appended directly to the startup path, so filepath is expected to
            // start with a separator, e.g. "C:\App" + "\Bin\x.dll".
            foreach (var o in infos)
            {
                // get update info object
                var info = (UpdateInfos)o;
                // get full local path
                var local = ApplicationStartupPath + info.filepath;
                // check if there is a local file
                if (File.Exists(local))
                {
                    // check time stamp
                    if (File.GetCreationTimeUtc(local) >= info.time.ToUniversalTime())
                    {
                        // A local file counts as current when its creation time is at or after the
                        // server time; e.g. local 10:00 UTC versus server 09:00 UTC is skipped.
                        // ToUniversalTime treats a server time of unspecified kind as local time.
                        continue;
                    }
                }

                // check for special files (will be updated when restarting)
                int icomp = info.filepath.ToUpper().IndexOf("COMPRESSIONEXTENSION.DLL".ToUpper());
                int iice = info.filepath.ToUpper().IndexOf("ICSharpCode.SharpZipLib.dll".ToUpper());
                bool iwu = info.filepath.ToUpper().Contains("WEBUPDATE".ToUpper());
                // Matching is case-insensitive through ToUpper, so any path containing
                // "webupdate", the compression extension or SharpZipLib is left out of the count
                // even when it is outdated.
                if (icomp == -1 && iice == -1 && !iwu)
                {
                    // if file needs to be updated (new, different): add to counter
                    count++;
                    sCol.Add(String.Format("{0}, {1}", info.filepath, info.time));
                }
            }

            this.NumberToUpdate = count;
            // StringCollection.CopyTo needs an array of exactly count entries, which matches
            // because every count++ is paired with one Add.
            if (count > 0)
            {
                this.FilesToUpdate = new String[count];
                sCol.CopyTo(this.FilesToUpdate, 0);
            }
            else
            {
                this.FilesToUpdate = null;
            }
            return count;
        }

        public event YesNoMessageBoxDelegate YesNoMessageBoxEvent;
        public event ShowMessageBoxDelegate ShowMessageBoxEvent;
        public bool StartWebUpdateClient(bool arg_bUnattended)
        {
            if (!arg_bUnattended)
            {
                // With no handler attached the answer defaults to Yes, so an unhandled prompt
                // still launches the updater.
                var ret = DialogResult.Yes;
                if (YesNoMessageBoxEvent != null)
                {
                    ret = YesNoMessageBoxEvent(Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Cpt"),
                        Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg1") + ApplicationStartupPath + "\r\n" +
                        Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg2") + NumberToUpdate +
                        Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg3") + "\r\n" +
                        Resources.ResourceManager.GetString("MsgBox.UpdateAvail.Msg4"));
                }
                // Process.Start does not wait, so the caller is expected to exit after this
                // returns true so that WebUpdateClient.exe can replace files that are in use.
                if (ret == DialogResult.Yes)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent(Resources.ResourceManager.GetString("MsgBox.PleaseExit.Cpt"), Resources.ResourceManager.GetString("MsgBox.PleaseExit.Msg"), MessageBoxIcon.Warning);
                    }
                    // call updater and exit, so that webupdate is able to patch itself
                    var pi = new System.Diagnostics.ProcessStartInfo();
                    pi.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
                    pi.Arguments = "version " + this.ApplicationNameToUpdate;
                    pi.UseShellExecute = true;
                    pi.WorkingDirectory = ApplicationStartupPath;
                    System.Diagnostics.Process.Start(pi);
                    // true means the updater was started; false is returned only when the user
                    // declined.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Unattended mode first refreshes the updater's own files silently, so the client
                // started next is already the newest copy, and no prompt is shown.
                Bootstrapper(true);
                var pi = new System.Diagnostics.ProcessStartInfo();
                pi.FileName = Path.Combine(ApplicationStartupPath, "WebUpdateClient.exe");
                pi.Arguments = "unattended version " + this.ApplicationNameToUpdate;
                pi.UseShellExecute = true;
                pi.WorkingDirectory = ApplicationStartupPath;
                System.Diagnostics.Process.Start(pi);
                return true;
            }
        }

        public event OutputDelegate UpdateTextEvent;
        public event ErrorOccuredDelegate ErrorOccuredEvent;
        public event ProgressDelegate UpdateProgressEvent;

        public int StartUpdate()
        {
            var client = new Update();
            // check if proxy is configured
            System.Net.NetworkCredential credential;
            System.Net.WebProxy webproxy;
            if (!string.IsNullOrWhiteSpace(Settings.Default.ProxyPort) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyServer) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyUsername))
            {
                // configure proxy
                credential = new System.Net.NetworkCredential(Settings.Default.ProxyUsername, Settings.Default.ProxyUserpassword, Settings.Default.ProxyUserdomain);
                webproxy = new System.Net.WebProxy(Settings.Default.ProxyServer, Int32.Parse(Settings.Default.ProxyPort));
                webproxy.Credentials = credential;
                client.Proxy = webproxy;
            }
            var infos = client.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);
            // null and empty lists both return 0, so callers cannot tell an unknown application
            // from one with no files by the return value alone.
            if (infos == null)
            {
                if (ShowMessageBoxEvent != null)
                {
                    ShowMessageBoxEvent(null, Resources.ResourceManager.GetString("MsgBox.InvalidConfig.Msg"), MessageBoxIcon.None);
                }
                return 0;
            }
            if (infos.Length == 0)
            {
                if (ShowMessageBoxEvent != null)
                {
                    ShowMessageBoxEvent(null, Resources.ResourceManager.GetString("MsgBox.NoUpdateAvail.Msg"), MessageBoxIcon.None);
                }
                return 0;
            }

            // parallel threads (infos are UpdateInfos)
            var oThreads = new Threads((object[])infos, ApplicationStartupPath, ApplicationNameToUpdate,
                UpdateText, UpdateProgress);
            // The downloads run on a new thread, so this method returns the server's file count
            // before any file is written; progress and text arrive later through UpdateText and
            // UpdateProgress.
            var oWorker = new Thread(oThreads.Do);
            oWorker.Start();

            // This is the number of server entries, not the number of outdated files counted by
            // GetNumberToUpdate.
            return infos.Length;
        }
        private void UpdateText(String appendText)
        {
            if (UpdateTextEvent != null)
            {
                UpdateTextEvent(appendText);
            }

            // Every message goes to UpdateTextEvent; only those beginning with the localized
            // "Status.Error" text are also raised as errors, so the match depends on the current
            // resource culture.
            if (ErrorOccuredEvent != null && appendText.StartsWith(Resources.ResourceManager.GetString("Status.Error")))
            {
                ErrorOccuredEvent(appendText);
            }
        }
        private void UpdateProgress(int current, int total)
        {
            if (UpdateProgressEvent != null)
            {
                UpdateProgressEvent(current, total);
            }
        }

        /// <summary>
        /// bSilent suppresses only the message boxes; the downloads themselves run the same way.
        /// </summary>
        public void Bootstrapper(bool bSilent)
        {
            var client = new Update();
            // check if proxy is configured
            System.Net.NetworkCredential credential;
            System.Net.WebProxy webproxy;

            if (!string.IsNullOrWhiteSpace(Settings.Default.ProxyPort) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyServer) &&
                !string.IsNullOrWhiteSpace(Settings.Default.ProxyUsername))
            {
                // configure proxy
                credential = new System.Net.NetworkCredential(Settings.Default.ProxyUsername, Settings.Default.ProxyUserpassword, Settings.Default.ProxyUserdomain);
                webproxy = new System.Net.WebProxy(Settings.Default.ProxyServer, Int32.Parse(Settings.Default.ProxyPort));
                webproxy.Credentials = credential;
                client.Proxy = webproxy;
            }
            var infos = client.GetAllUpdateInfosCompressed(ApplicationNameToUpdate);
            if (infos == null)
            {
                if (!bSilent)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent(null, Resources.ResourceManager.GetString("MsgBox.InvalidConfig.Msg"), MessageBoxIcon.None);
                    }
                }
                return;
            }
            if (infos.Length == 0)
            {
                if (!bSilent)
                {
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent(null, Resources.ResourceManager.GetString("MsgBox.NoUpdateAvail.Msg"), MessageBoxIcon.None);
                    }
                }
                return;
            }
            foreach (var o in infos)
            {
                // get update info object
                var info = (UpdateInfos)o;
                // only webupdate files, excluding webupdate.exe
                if (info.filepath.ToUpper() != "\\WEBUPDATE.EXE".ToUpper() &&
                    info.filepath.ToUpper().Contains("WebUpdate".ToUpper()))
                {
                    // get full local path
                    var local = ApplicationStartupPath + info.filepath;
                    // only files below the startup path
                    if (!IsBelowStartupPath(local))
                    {
                        // Server paths that resolve outside the startup folder, e.g.
                        // "\..\other.dll", are skipped before anything is written.
                        continue;
                    }
                    // check if there is a local file
                    if (File.Exists(local))
                    {
                        // check time stamp
                        if (File.GetCreationTimeUtc(local) >= info.time.ToUniversalTime())
                        {
                            continue;
                        }
                    }
                    // get file
                    try
                    {
                        // The service expects forward slashes, so "\Bin\WebUpdateClient.exe" is
                        // sent as "/Bin/WebUpdateClient.exe".
                        var result = client.GetFileCompressed(this.ApplicationNameToUpdate, info.filepath.Replace("\\", "/"));
                        // filepath must ise "/" instead of "\" (webupdate uses \ internally)
                        // write file
                        FileStream outfile = System.IO.File.Create(ApplicationStartupPath + info.filepath);
                        // File.Create truncates any existing file before the downloaded bytes are
                        // written in one call.
                        outfile.Write(result.bin, 0, result.bin.Length);
                        outfile.Close();
                        // update creation date (+5 minutes for new webupdate clien (if press close) -> no request next time)
                        System.IO.File.SetCreationTimeUtc(ApplicationStartupPath + info.filepath, result.time.AddMinutes(5));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Compares canonical full paths, which resolves ".." segments before the prefix test.
        /// </summary>
        private bool IsBelowStartupPath(string arg_sPath)
        {
            try
            {
                // The trailing separator keeps sibling folders from matching; e.g. base "C:\App\"
                // rejects "C:\AppOther\x.dll", which a bare "C:\App" prefix would accept.
                string sBase = Path.GetFullPath((ApplicationStartupPath ?? String.Empty) + Path.DirectorySeparatorChar);
                string sFull = Path.GetFullPath(arg_sPath);
                return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath cannot resolve, such as one with invalid characters,
                // counts as outside and is skipped.
                return false;
            }
        }
    }
}
