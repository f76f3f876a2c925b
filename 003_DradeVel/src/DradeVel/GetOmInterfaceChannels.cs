/*
 * Lists the channel lines that getchannels reports for each D-channel interface in the device
 * config, without any layer state. Run downloads config.cfg over SFTP into a temporary file and
 * reads each Box.DChannel sub-unit for slot, index and type. It runs getchannels over SSH per
 * interface and collects an InterfaceState with a null state for each usable result. The list is
 * written as one object, and the temporary file is deleted in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet("Get", "OmInterfaceChannels")]
    public class GetOmInterfaceChannels : ZenriliaCmdlet
    {
        /// <summary>
        /// Static out parameter that receives the error code from each getString call.
        /// </summary>
        private static int iErr;

        /// <summary>
        /// Holds entries only for interfaces whose getchannels output is non-empty and has at least
        /// three lines.
        /// </summary>
        private List<ZendaBex.InterfaceState> retArray = new List<ZendaBex.InterfaceState>();

        public override void Run()
        {
            string defaultType = "";
            string tempFile = ZendaBex.SafeFileStream.GetTempFile("zenrilia");
            try
            {
                zenrilia.SftpDownloadFile("/data/", "config.cfg", tempFile);
                CsFoamDataUnit config = new CsFoamDataUnit(true);
                config.readData(tempFile);
                if (config.isData())
                {
                    CsFoamDataUnit channelUnit = new CsFoamDataUnit();
                    int channelCount = config.getMemberCount("Box.DChannel");
                    // Type default from the interface count: 1 or 4 give S0, 2 gives S2M, and
                    // other counts leave it empty.
                    if (channelCount == 1 || channelCount == 4)
                    {
                        defaultType = "S0";
                    }
                    if (channelCount == 2)
                    {
                        defaultType = "S2M";
                    }

                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        // Fallback index by position: "a" to "d" for the first four interfaces,
                        // then "?".
                        string defaultIndex = channel < 4 ? "abcd".Substring(channel, 1) : "?";
                        if (!config.getSubUnit("Box.DChannel", channel, ref channelUnit))
                        {
                            continue;
                        }

                        string slot = channelUnit.getString("IlidSlot", "1", ref iErr);
                        string index = channelUnit.getString("IlidIndex", defaultIndex, ref iErr);
                        string type = channelUnit.getString("IlidType", defaultType, ref iErr);
                        // S2M and S0 are reported as PRI and BRI.
                        if (type == "S2M")
                        {
                            type = "PRI";
                        }
                        if (type == "S0")
                        {
                            type = "BRI";
                        }

                        string output = zenrilia.DoCmdSsh(string.Format("getchannels -b -c {0}.{1}", slot, index));
                        try
                        {
                            // This drops the first line and the last two lines of the getchannels
                            // output. With fewer than three lines the exception is swallowed and
                            // the interface is not reported at all.
                            if (!string.IsNullOrEmpty(output))
                            {
                                List<string> channels = new List<string>(output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                                channels.RemoveAt(0);
                                // With a four-line output, for example, only the second line
                                // survives.
                                channels.RemoveRange(channels.Count - 2, 2);
                                retArray.Add(new ZendaBex.InterfaceState(string.Format("{0}.{1}-{2}", slot, index, type), null) { Channels = channels });
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // The list is emitted as a single pipeline object, and is empty when the config
                // holds no data.
                WriteObject(retArray);
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
    }
}
