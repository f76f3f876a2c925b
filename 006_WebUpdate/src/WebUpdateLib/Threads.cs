using System;
using System.Net;
using System.Threading;

/// <summary>
/// Namespace with WebUpdate Library Classes
/// </summary>
namespace WebUpdate.WebUpdateLib
{
    /// <summary>
    /// Class provides threads for transfer
    /// </summary>
    public class Threads
    {
        // basic global variables

        private object[] updates;			// files array to update
        private string StartupPath = "";    // the install path ( where the user installed the app )
        private string version = "";        // the version for the update
        private WebUpdateLib.OutputDelegate outputDelegate;             // the output delegate
        private WebUpdateLib.ProgressDelegate progressDelegate;         // the progress delegate

        /// <summary>
        /// Constructor for threads
        /// </summary>
        /// <param name="updates">The array with Update Informations</param>
        /// <param name="StartupPath">path where App is installed</param>
        /// <param name="version">current Version of APP</param>
        /// <param name="outputDelegate">the ouput delegate</param>
        /// <param name="progressDelegate">the progress delegate</param>
        public Threads( object[] updates, string StartupPath, string version, WebUpdateLib.OutputDelegate outputDelegate, WebUpdateLib.ProgressDelegate progressDelegate )
        {
            this.updates = updates;
            this.StartupPath = StartupPath;
            this.version = version;
            this.outputDelegate = outputDelegate;
            this.progressDelegate = progressDelegate;
        }

        /// <summary>
        /// The update process with all files
        /// </summary>
        public void Do()
        {
            int maxValue = GetNumberToUpdate();
            int currentValue = 0;

            try
            {
                progressDelegate(0, maxValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
            }

            WebUpdate.WebUpdateClient.ws_update.Update objectUpd = new WebUpdate.WebUpdateClient.ws_update.Update();

            if ( ! string.IsNullOrWhiteSpace(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyPort) &&
                 ! string.IsNullOrWhiteSpace(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyServer) &&
                 ! string.IsNullOrWhiteSpace(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyUsername) )
            {
                System.Net.NetworkCredential networkCredential = new System.Net.NetworkCredential(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyUsername, WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyUserpassword, WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyUserdomain);
                System.Net.WebProxy myProxy = new System.Net.WebProxy(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyServer, Int32.Parse(WebUpdate.WebUpdateClient.Properties.Settings.Default.ProxyPort) );
                myProxy.Credentials = networkCredential;
                objectUpd.Proxy = myProxy;
            }
            
            foreach(object o in updates)
			{
				WebUpdate.WebUpdateClient.ws_update.UpdateInfos ui = (WebUpdate.WebUpdateClient.ws_update.UpdateInfos)o;

                // check timestamps of local file and remote file
                if (System.IO.File.Exists(StartupPath + ui.filepath))
                    if (System.IO.File.GetCreationTimeUtc(StartupPath + ui.filepath) >= ui.time.ToUniversalTime()) 
                    continue;
                // nothing to do, continue loop
                // --

                // progress output
                outputDelegate(WebUpdate.WebUpdateClient.Properties.Resources.ResourceManager.GetString("Status.CurrentlyDownloading") + ui.filepath + "' \r\n");
							
				try 
				{
                    if (!IsInsideStartupPath(ui.filepath))
                        throw new System.IO.IOException("Invalid file path '" + ui.filepath + "'");

                    objectUpd.Timeout = 15*60 * 1000; // 15 minutes
                    WebUpdate.WebUpdateClient.ws_update.UpdateInfos fi = objectUpd.GetFileCompressed(version, ui.filepath.Replace("\\", "/")); // remote call with file and version

                    // exclude binarys from updata. WebUpdate has to rename itself
                    if (ui.filepath.ToUpper() == @"\WEBUPDATE.exe".ToUpper() || 
                        !ui.filepath.ToUpper().Contains("WEBUPDATE".ToUpper()) &&
                        ui.filepath.ToUpper() != @"\ICSharpCode.SharpZipLib.dll".ToUpper() && 
                        ui.filepath.ToUpper() != @"\CompressionExtension.dll".ToUpper())
                    {
                        string fileName = StartupPath + ui.filepath;						
                        string pathOnly = fileName.Replace(System.IO.Path.GetFileName(fileName), "");
                        
                        // create the directory if not exists
						try 
                        {
                            System.IO.Directory.CreateDirectory(pathOnly);
                        }catch {}
						
						if((fi.bin!=null) && (fi.bin.Length > 0)) 
						{
                            // create filestream and write file
                            System.IO.FileStream o2 = System.IO.File.Create(StartupPath + ui.filepath);
							o2.Write(fi.bin, 0, fi.bin.Length);
							o2.Close();
                            // set the timestamp to the from the server
                            System.IO.File.SetCreationTimeUtc( StartupPath + ui.filepath, fi.time.ToUniversalTime().AddMinutes(5));
                        }
						
						outputDelegate( WebUpdate.WebUpdateClient.Properties.Resources.ResourceManager.GetString("Status.UpdateFor") + ui.filepath + "' @ " + ui.time.ToUniversalTime()  + WebUpdate.WebUpdateClient.Properties.Resources.ResourceManager.GetString("Status.Installed")  + " \r\n");
						
						try 
						{
							currentValue++;
							progressDelegate(currentValue, maxValue);
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
						}
                    }
                }
                catch(Exception e2)
				{
                    outputDelegate( WebUpdate.WebUpdateClient.Properties.Resources.ResourceManager.GetString("Status.Error") + e2.Message + " \r\n");
				}
			}
			outputDelegate( "\r\n" + WebUpdate.WebUpdateClient.Properties.Resources.ResourceManager.GetString("Status.Finished") + " \r\n" );

			try 
            {
				progressDelegate(maxValue, maxValue);
            } catch (Exception ex) {
				Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
            }
		}

        // checks that a file path from the update list resolves to a location inside the install path
        private bool IsInsideStartupPath(string filepath)
        {
            string basePath = System.IO.Path.GetFullPath(StartupPath + System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(StartupPath + filepath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        // calculates the number of updates to do -> maximum of progress bar
        private int GetNumberToUpdate()
        {
            int numToUpdate = 0;

            foreach (object o in updates)
            {
                WebUpdate.WebUpdateClient.ws_update.UpdateInfos ui = (WebUpdate.WebUpdateClient.ws_update.UpdateInfos)o;
                if (System.IO.File.Exists(StartupPath + ui.filepath))
                    if (System.IO.File.GetCreationTimeUtc(StartupPath + ui.filepath) >= ui.time.ToUniversalTime())
                        continue;
                numToUpdate++;
            }

            return numToUpdate;
        }
    }
}
