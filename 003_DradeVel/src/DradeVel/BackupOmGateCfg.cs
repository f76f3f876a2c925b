/*
 * Two cmdlets copy the gateway's /data/config.cfg over SFTP. Backup downloads it to a local
 * Destination path, and Restore uploads a local file in its place and then rebuilds
 * /data/config.lua from it. Both use the zenrilia member of the ZenriliaCmdlet base, report a
 * status string through WriteObject and rethrow any exception raised by the transfer calls.
 * Restore reads the uploaded file back into a temporary local file, parses it with CsFoamDataUnit
 * and converts it to Lua bytes with Cfg2Lua. It then swaps the new Lua file in through a .tmp/.bak
 * rename sequence.
 */
using System;
using System.IO;
using System.Management.Automation;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet(VerbsData.Backup, "OmGateConfiguration")]
    public class BackupOmGateConfiguration : ZenriliaCmdlet
    {
        /// <summary>
        /// Static, so one value is shared by all instances. Every path through Run either sets it
        /// or throws before it is written out.
        /// </summary>
        private static string result = null;
        // region parameters 

        private string _Destination;
        [Parameter(Position=1, Mandatory=true, ValueFromPipelineByPropertyName=true, HelpMessage="Backup path/filename.")]
        [ValidateNotNullOrEmpty]
        public string Destination
        {
            get { return _Destination; }
            set { _Destination = value; }

        }
        // end_region
        // region implementation

        public override void Run()
        {

            try
            {

                // A non-negative size is taken to mean config.cfg exists. Otherwise nothing is
                // downloaded and the 'No configuration found.' message is returned.
                if (zenrilia.SftpGetFileSize("/data/", "config.cfg") >= 0)
                {
                    // The download's boolean result chooses between the two status strings. The
                    // local file goes to whatever path Destination holds.
                    if (zenrilia.SftpDownloadFile("/data/", "config.cfg", _Destination))
                    {
                        result = "successful";
                    }
                    else
                    {
                        result = "copy error";
                    }
                }
                else
                {
                    result = "No configuration found.";
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            // Reached only when no exception was thrown, so exactly one of the three status
            // strings is written.
            WriteObject(result);
            return;
        }
        // end_region Implementation
    }

    [Cmdlet(VerbsData.Restore, "OmGateConfiguration")]
    public class RestoreOmGateConfiguration : ZenriliaCmdlet
    {
        private static string result = null;

        // region parameters 
        private string _Source;
        /// <summary>
        /// The property is exposed as Destination but stores the local source path that Run checks
        /// and uploads.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Path/filename of config file to restore.")]
        [ValidateNotNullOrEmpty]
        public string Destination
        {
            get { return _Source; }
            set { _Source = value; }
        }
        // end_region

        // region implementation
        public override void Run()
        {
            string tmpFile = null;
            try
            {
                // Checked locally first, so a missing file yields a message without any gateway
                // call.
                if (File.Exists(_Source))
                {
                    // The upload overwrites /data/config.cfg directly. Unlike config.lua below, no
                    // .bak copy of the previous config.cfg is kept by this cmdlet.
                    if (zenrilia.SftpUploadFile("/data/", "config.cfg", _Source))
                    {
                        tmpFile = ZendaBex.SafeFileStream.GetTempFile("zenrilia");
                        try
                        {
                            // The file is read back from the gateway instead of being parsed from
                            // _Source, so the Lua is generated from the bytes as stored there. A
                            // failed read raises IOException, which skips the Lua update but still
                            // runs the finally cleanup.
                            if (!zenrilia.SftpDownloadFile("/data/", "config.cfg", tmpFile))
                            {
                                throw new IOException("Reading config.cfg back from the gateway failed.");
                            }
                            CsFoamDataUnit cfgRoot = new CsFoamDataUnit(true);
                            cfgRoot.readData(tmpFile);

                            // Identity is only logged here and does not affect the restore.
                            if (cfgRoot.isData() && Identity != null)
                            {
                                WriteVerbose(String.Format("Identity: {0} ", Identity));
                            }
                            ZendaBex.Cfg2Lua cfg2Lua = new ZendaBex.Cfg2Lua();
                            cfg2Lua.SaveFoamAsLua(cfgRoot, 0);
                            byte[] luaBytes = cfg2Lua.luaBytes();
                            zenrilia.SftpWriteBinFile("/data/", "config.lua.tmp", luaBytes);
                            
                            // The old backup is deleted first so that config.lua can be renamed to
                            // config.lua.bak. The new file is moved into place only after it has
                            // been fully written as config.lua.tmp.
                            zenrilia.SftpDeleteFile("/data/", "config.lua.bak");
                            zenrilia.SftpRenameFile("/data/", "config.lua", "config.lua.bak");  
                            zenrilia.SftpRenameFile("/data/", "config.lua.tmp", "config.lua");  
                            
                            // The gateway picks up the new config.lua only after a reboot, which
                            // this message reports.
                            result = "Successful, reboot needed to activate restored configuration!";
                        }
                        catch (Exception e)
                        {

                            throw e;
                        }
                        finally
                        {
                            // Runs on both success and failure and removes the local temporary
                            // copy if one was created.
                            if (!String.IsNullOrEmpty(tmpFile) && File.Exists(tmpFile))
                            {
                                File.Delete(tmpFile);
                            }
                        }
                    }
                    else
                    {
                        result = "copy file error";
                    }
                }
                else
                {
                    result = "Source file not found.";
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            WriteObject(result);
            return;
        }
        // end_region Implementation
    }
}
