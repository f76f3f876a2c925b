/*
 * Reports the layer 1 and layer 2 state and the channel lines of each D-channel interface in the
 * device config. Run downloads config.cfg over SFTP into a temporary file, reads each Box.DChannel
 * sub-unit and lists /tmp/ once. For each interface it runs getchannels, and when an L2State file
 * exists it also runs checkl1 over SSH and reads that file. Each interface yields "disabled",
 * "IDLE" or a combined state such as "L1UPL2DN". The list is written as one object, and the
 * temporary file is deleted in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet("Get", "OmInterfaceState")]
    public class GetOmInterfaceState : ZenriliaCmdlet
    {
        /// <summary>
        /// Static out parameter shared by the getString/getBool calls; its value is not inspected
        /// here.
        /// </summary>
        private static int iErr;

        /// <summary>
        /// Stays empty when the config has no data or the /tmp/ listing is null.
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
                    // Default type from the interface count: 1 or 4 give S0, 2 gives S2M, and
                    // otherwise it is empty.
                    if (channelCount == 1 || channelCount == 4)
                    {
                        defaultType = "S0";
                    }
                    if (channelCount == 2)
                    {
                        defaultType = "S2M";
                    }

                    string[] tmpFiles = zenrilia.SftpGetDirectoryContent("/tmp/");
                    if (tmpFiles != null)
                    {
                        for (int channel = 0; channel < channelCount; channel++)
                        {
                            // Fallback index by position: "a" to "d", then "?" from the fifth
                            // interface on.
                            string defaultIndex = channel < 4 ? "abcd".Substring(channel, 1) : "?";
                            if (!config.getSubUnit("Box.DChannel", channel, ref channelUnit))
                            {
                                continue;
                            }

                            string slot = channelUnit.getString("IlidSlot", "1", ref iErr);
                            string index = channelUnit.getString("IlidIndex", defaultIndex, ref iErr);
                            string type = channelUnit.getString("IlidType", defaultType, ref iErr);
                            // Defaults to false, so a sub-unit without CfgValid ends up reported
                            // as disabled.
                            bool valid = channelUnit.getBool("CfgValid", false, ref iErr);
                            // Config types S2M and S0 are shown as PRI and BRI.
                            if (type == "S2M")
                            {
                                type = "PRI";
                            }
                            if (type == "S0")
                            {
                                type = "BRI";
                            }

                            List<string> channels = null;
                            string output = zenrilia.DoCmdSsh(string.Format("getchannels -b -c {0}.{1}", slot, index));
                            try
                            {
                                if (!string.IsNullOrEmpty(output))
                                {
                                    channels = new List<string>(output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                                    channels.RemoveAt(0);
                                    channels.RemoveAt(channels.Count - 1);
                                    channels.RemoveAt(channels.Count - 1);
                                }
                            }
                            catch
                            {
                            }

                            string name = string.Format("{0}.{1}-{2}", slot, index, type);
                            // Disabled interfaces are reported before any file check, so checkl1
                            // is never run for them.
                            if (!valid)
                            {
                                retArray.Add(new ZendaBex.InterfaceState(name, "disabled") { Channels = channels });
                                continue;
                            }

                            bool found = false;
                            string prefix = string.Format("L2State-{0}.{1}-D-", slot, index);
                            // One entry is added per matching L2State file that has content. An
                            // interface can therefore appear more than once, or not at all when
                            // every matching file is empty.
                            foreach (string file in tmpFiles)
                            {
                                if (!file.StartsWith(prefix))
                                {
                                    continue;
                                }
                                found = true;

                                string layer1 = "L1DN";
                                // checkl1 runs once per matching file. Only output containing
                                // "Layer1 activated" counts as up.
                                string layer1Output = zenrilia.DoCmdSsh(string.Format("checkl1 /dev/ilid {0}.{1}/D", slot, index));
                                if (layer1Output.Contains("Layer1 activated"))
                                {
                                    layer1 = "L1UP";
                                }

                                string layer2State = zenrilia.SftpReadTextFile("/tmp/", file);
                                if (!string.IsNullOrEmpty(layer2State))
                                {
                                    WriteVerbose(string.Format("Layer 2 state of interface {0}.{1}: {2}", slot, index, layer2State));
                                    // L2UP requires MULTIPLE_FRAME_ESTABLISHED or TIMER_RECOVERY
                                    // in the file and L1UP. For example, an established layer 2
                                    // over a down layer 1 gives "L1DNL2DN".
                                    string layer2 = (layer2State.Contains("MULTIPLE_FRAME_ESTABLISHED") || layer2State.Contains("TIMER_RECOVERY")) && layer1.Equals("L1UP")
                                        ? "L2UP"
                                        : "L2DN";
                                    retArray.Add(new ZendaBex.InterfaceState(name, layer1 + layer2) { Channels = channels });
                                }
                                else
                                {
                                    WriteVerbose(string.Format("File '/tmp/{0}' empty or not found", file));
                                }
                            }

                            // An interface with no L2State file in /tmp/ is reported as IDLE.
                            if (!found)
                            {
                                retArray.Add(new ZendaBex.InterfaceState(name, "IDLE") { Channels = channels });
                            }
                        }
                    }
                }
                // Written as a single object, not enumerated into the pipeline.
                WriteObject(retArray);
            }
            finally
            {
                // Runs even when the download or the parsing throws.
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
    }
}
