/*
 * Applies only the voice settings supplied as parameters to config.cfg and leaves every other key
 * as downloaded. Each parameter field stays null unless bound, and a null field skips its key. The
 * codec order is applied through setCodec, which rewrites one of the two Box.Codecs records. The
 * result is uploaded with the .tmp/.bak rename sequence, and a freshly rendered config.lua follows
 * the same way.
 */
using System;
using System.IO;
using System.Management.Automation;

using ZendaBex;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Set, "OmVoipConfiguration")]
    public class SetOmVoipConfiguration : ZenriliaCmdlet
    {
        /// <summary>
        /// All parameters are strings restricted by ValidateSet. Null means "not given", not "off".
        /// </summary>
        private string _Vad;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Voice activity detection (on | off).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("on", "off")]
        public string Vad
        {
            get { return _Vad; }
            set { _Vad = value; }
        }

        private string _PacketTime;

        /// <summary>
        /// ValidateSet limits the value to five numeric strings, so the Int32.Parse and UInt16 cast
        /// below cannot fail or overflow.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Packet size (default=20ms).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("20", "30", "40", "50", "60")]
        public string PacketTime
        {
            get { return _PacketTime; }
            set { _PacketTime = value; }
        }

        private string _EchoCanceller;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Echo canceller (on | off).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("on", "off")]
        public string EchoCanceller
        {
            get { return _EchoCanceller; }
            set { _EchoCanceller = value; }
        }

        private string _EarlyMedia;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Early media (on | off).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("on", "off")]
        public string EarlyMedia
        {
            get { return _EarlyMedia; }
            set { _EarlyMedia = value; }
        }

        private string _EarlyProgress;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Early progress before ISDN setup (on | off).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("on", "off")]
        public string EarlyProgress
        {
            get { return _EarlyProgress; }
            set { _EarlyProgress = value; }
        }

        private string _Srtp;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "SRTP (supported | disabled | required).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("supported", "disabled", "required")]
        public string Srtp
        {
            get { return _Srtp; }
            set { _Srtp = value; }
        }

        private string _G711Codecs;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "G.711 codescs (a | u | au | ua).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("a", "u", "au", "ua")]
        public string G711Codecs
        {
            get { return _G711Codecs; }
            set { _G711Codecs = value; }
        }

        private string _Codecs;

        /// <summary>
        /// The letters give the priority order: the first letter goes to codec record 0 and the
        /// second to record 1.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Codecs alaw, law, both (a | u | au | ua).")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("a", "u", "au", "ua")]
        public string Codecs
        {
            get { return _Codecs; }
            set { _Codecs = value; }
        }

        public override void Run()
        {
            String tempFile = SafeFileStream.GetTempFile("zenrilia");

            try
            {
                zenrilia.SftpDownloadFile("/data/", "config.cfg", tempFile);

                CsFoamDataUnit myFDU = new CsFoamDataUnit(true);
                myFDU.readData(tempFile);

                if (myFDU.isData())
                {
                    // Identity comes from the base class and is only logged.
                    if (Identity != null)
                        WriteVerbose(String.Format("Identity: {0} ", Identity));

                    if (_Vad != null)
                    {
                        WriteVerbose(String.Format("Vad: {0} ", _Vad));
                        // "on" maps to true and "off" to false.
                        myFDU.setBool("Box.VoiceActivityDectection", (_Vad == "on" ? true : false));
                    }

                    if (_PacketTime != null)
                    {
                        WriteVerbose(String.Format("PacketTime: {0} ", _PacketTime));
                        // For example, "30" is stored as the UInt16 30.
                        myFDU.setUShort("Box.VoipPacketTime", (UInt16)Int32.Parse(_PacketTime));
                    }

                    if (_EchoCanceller != null)
                    {
                        WriteVerbose(String.Format("EchoCanceller: {0} ", _EchoCanceller));
                        myFDU.setBool("Box.VoipEchoCanceller", (_EchoCanceller == "on" ? true : false));
                    }

                    if (_EarlyMedia != null)
                    {
                        WriteVerbose(String.Format("EarlyMedia: {0} ", _EarlyMedia));
                        myFDU.setString("Box.earlyMedia", _EarlyMedia);
                    }

                    if (_EarlyProgress != null)
                    {
                        WriteVerbose(String.Format("EarlyProgress: {0} ", _EarlyProgress));
                        myFDU.setString("Box.earlyProgress", _EarlyProgress);
                    }

                    if (_Srtp != null)
                    {
                        WriteVerbose(String.Format("Srtp: {0} ", _Srtp));
                        myFDU.setString("Box.SipSupportSRTP", _Srtp);
                    }

                    if (_G711Codecs != null)
                    {
                        WriteVerbose(String.Format("G711Codecs: {0} ", _G711Codecs));
                    }

                    if (_Codecs != null)
                    {
                        WriteVerbose(String.Format("Codecs: {0} ", _Codecs));

                        int num = myFDU.getMemberCount("Box.Codecs");
                        // Exactly two codec records are required. Otherwise a warning is issued
                        // and the other settings are still written.
                        if (num == 2)
                        {
                            if (_Codecs.Substring(0, 1) == "a")
                            {
                                WriteVerbose("Set Codec 1 to a-Law");
                                setCodec(myFDU, 0, "a", true);
                            }
                            else if (_Codecs.Substring(0, 1) == "u")
                            {
                                WriteVerbose("Set Codec 1 to u-Law");
                                setCodec(myFDU, 0, "u", true);
                            }

                            // With two letters, both records are set active, e.g. "ua" gives
                            // record 0 pcmu and record 1 pcma.
                            if (_Codecs.Length == 2)
                            {
                                if (_Codecs.Substring(1, 1) == "a")
                                {
                                    WriteVerbose("Set Codec 2 to a-Law");
                                    setCodec(myFDU, 1, "a", true);
                                }
                                else if (_Codecs.Substring(1, 1) == "u")
                                {
                                    WriteVerbose("Set Codec 2 to u-Law");
                                    setCodec(myFDU, 1, "u", true);
                                }
                            } 
                            else
                            {
                                // With one letter, record 1 becomes the other law but inactive.
                                // For example, "a" yields active pcma plus inactive pcmu, which
                                // GetOmVoipConfiguration reports as "a".
                                setCodec(myFDU, 1, _Codecs.Substring(0, 1) == "a" ? "u" : "a", false);
                            }
                        }
                        else
                        {
                            WriteWarning("config.cfg does not contain two G.711 codec records!");
                        }
                    }

                    // Written and uploaded even when no parameter was given, in which case the
                    // content is unchanged.
                    myFDU.writeData(tempFile);

                    // Upload as .tmp, drop the old .bak, keep the current file as .bak, then
                    // rename .tmp into place.
                    zenrilia.SftpUploadFile("/data/", "config.cfg.tmp", tempFile);
                    zenrilia.SftpDeleteFile("/data/", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg.tmp", "config.cfg");

                    // Rendered from the in-memory tree so config.lua reflects exactly the values
                    // just set.
                    Cfg2Lua c2l = new Cfg2Lua();
                    c2l.SaveFoamAsLua(myFDU, 0);
                    byte[] luaFile = c2l.luaBytes();

                    zenrilia.SftpWriteBinFile("/data/", "config.lua.tmp", luaFile);
                    zenrilia.SftpDeleteFile("/data/", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua.tmp", "config.lua");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (!String.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Looks up record idx of Box.Codecs and, when it exists, sets Active, the codec string,
        /// the display name and the payload. The payload is 8 for a-law and 0 for u-law, the
        /// standard RTP static numbers for PCMA and PCMU. When the record is missing, nothing
        /// changes.
        /// </summary>
        private static void setCodec(CsFoamDataUnit myFDU, int idx, String codec, bool active)
        {
            CsFoamDataUnit c = new CsFoamDataUnit();
            if (myFDU.getSubUnit("Box.Codecs", idx, ref c))
            {
                c.setBool("Active", active);
                c.setString("Codec", codec == "a" ? "pcma/8000" : "pcmu/8000");
                c.setString("Name", codec == "a" ? "G.711a (a-law)" : "G.711u (u-law)");
                c.setShort("PayLoad", codec == "a" ? (Int16)8 : (Int16)0);
            }
            // Disposed whether or not the lookup found the record.
            c.Dispose();
        }
    }
}
