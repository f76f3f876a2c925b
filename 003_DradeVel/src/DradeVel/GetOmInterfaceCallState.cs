/*
 * For each configured D-channel interface, reports its layer state, its channel lines and its
 * per-B-channel error states, with a count of active calls. Run downloads config.cfg over SFTP
 * into a temporary file, reads the Box.DChannel sub-units from it and lists /tmp/ on the device
 * once. For each interface it runs getchannels and checkl1 over SSH and reads the L2State and
 * BChannelState files that appear in that listing. Results collect in retArray and are written as
 * one list at the end. The temporary file is removed in finally whether or not a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet("Get", "OmInterfaceCallState")]
    public class GetOmInterfaceCallState : ZenriliaCmdlet
    {
        /// <summary>
        /// Receives the error code from each getString/getBool call. Because it is static, all
        /// instances of this cmdlet share it.
        /// </summary>
        private static int iErr;

        /// <summary>
        /// Filled during Run and written as a single object at the end. It stays empty when the
        /// config has no data or /tmp/ cannot be listed.
        /// </summary>
        private List<ZendaBex.InterfaceState> retArray = new List<ZendaBex.InterfaceState>();

        public override void Run()
        {
            // Default IlidType for sub-units that lack one. A count of 1 or 4 interfaces gives S0,
            // 2 gives S2M, and any other count leaves it empty.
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
                    if (channelCount == 1 || channelCount == 4)
                    {
                        defaultType = "S0";
                    }
                    if (channelCount == 2)
                    {
                        defaultType = "S2M";
                    }

                    // The /tmp/ listing is taken once and reused for every interface. A null
                    // listing skips all interfaces.
                    string[] tmpFiles = zenrilia.SftpGetDirectoryContent("/tmp/");
                    if (tmpFiles != null)
                    {
                        for (int channel = 0; channel < channelCount; channel++)
                        {
                            // Fallback IlidIndex by position: interface 0 gets "a", interface 3
                            // gets "d", and from 4 on the index is "?".
                            string defaultIndex = channel < 4 ? "abcd".Substring(channel, 1) : "?";
                            if (!config.getSubUnit("Box.DChannel", channel, ref channelUnit))
                            {
                                continue;
                            }

                            // Missing keys fall back to slot "1", the positional index and the
                            // count-based type. CfgValid falls back to false, so an interface
                            // without CfgValid is reported as disabled.
                            string slot = channelUnit.getString("IlidSlot", "1", ref iErr);
                            string index = channelUnit.getString("IlidIndex", defaultIndex, ref iErr);
                            string type = channelUnit.getString("IlidType", defaultType, ref iErr);
                            bool valid = channelUnit.getBool("CfgValid", false, ref iErr);
                            // Config types S2M and S0 are reported as PRI and BRI. Any other value
                            // passes through unchanged.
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

                            // Display name such as "1.a-BRI". It is also the base of each
                            // B-channel name.
                            string name = string.Format("{0}.{1}-{2}", slot, index, type);
                            if (!valid)
                            {
                                retArray.Add(new ZendaBex.InterfaceState(name, "disabled") { Channels = channels });
                                continue;
                            }

                            ZendaBex.InterfaceState state = null;
                            bool found = false;
                            // Any /tmp/ file starting with this prefix, for example
                            // "L2State-1.a-D-", marks the interface as active. With several
                            // matches, checkl1 runs and state is rebuilt for each one, so the last
                            // file with content decides the state.
                            string prefix = string.Format("L2State-{0}.{1}-D-", slot, index);
                            foreach (string file in tmpFiles)
                            {
                                if (!file.StartsWith(prefix))
                                {
                                    continue;
                                }
                                found = true;

                                string layer1 = "L1DN";
                                string layer1Output = zenrilia.DoCmdSsh(string.Format("checkl1 /dev/ilid {0}.{1}/D", slot, index));
                                if (layer1Output.Contains("Layer1 activated"))
                                {
                                    layer1 = "L1UP";
                                }

                                string layer2State = zenrilia.SftpReadTextFile("/tmp/", file);
                                if (!string.IsNullOrEmpty(layer2State))
                                {
                                    WriteVerbose(string.Format("Layer 2 state of interface {0}.{1}: {2}", slot, index, layer2State));
                                    // L2UP needs two things: layer 2 text containing
                                    // MULTIPLE_FRAME_ESTABLISHED or TIMER_RECOVERY, and an
                                    // activated layer 1. For example, an established layer 2 with
                                    // a down layer 1 yields "L1DNL2DN".
                                    string layer2 = (layer2State.Contains("MULTIPLE_FRAME_ESTABLISHED") || layer2State.Contains("TIMER_RECOVERY")) && layer1.Equals("L1UP")
                                        ? "L2UP"
                                        : "L2DN";
                                    state = new ZendaBex.InterfaceState(name, layer1 + layer2);
                                    state.Channels = channels;
                                }
                                else
                                {
                                    WriteVerbose(string.Format("File '/tmp/{0}' empty or not found", file));
                                }
                            }

                            // With no L2State file the interface is reported as IDLE, and its
                            // B-channel files are not examined.
                            if (!found)
                            {
                                retArray.Add(new ZendaBex.InterfaceState(name, "IDLE") { Channels = channels });
                                continue;
                            }

                            foreach (string file in tmpFiles)
                            {
                                // Prefixes B1 to B30 are tried against each file. The hyphen after
                                // the number keeps B1 from matching a B10 file.
                                for (int bChannel = 1; bChannel <= 30; bChannel++)
                                {
                                    if (!file.StartsWith(string.Format("BChannelState-{0}.{1}-B{2}-", slot, index, bChannel)))
                                    {
                                        continue;
                                    }

                                    string content = zenrilia.SftpReadTextFile("/tmp/", file);
                                    if (string.IsNullOrEmpty(content))
                                    {
                                        WriteVerbose(string.Format("File '/tmp/{0}' empty or not found", file));
                                        continue;
                                    }

                                    WriteVerbose(content);
                                    // Content is a series of entries separated by " --". Each
                                    // entry is split on '=' and '"', so error="CONNECTED" gives
                                    // the pair error and CONNECTED.
                                    foreach (string entry in content.Split(new[] { " --" }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        string[] pair = entry.Split(new[] { '=', '"' }, StringSplitOptions.RemoveEmptyEntries);
                                        // Only two-part entries whose key is error, in any case,
                                        // are used, and only once a layer state object exists.
                                        if (pair.Length != 2 || pair[0].ToLower() != "error" || state == null)
                                        {
                                            continue;
                                        }

                                        // The channel number is padded to two digits, giving names
                                        // such as "1.a-BRI-B05".
                                        ZendaBex.InterfaceState.ChannelState channelState = new ZendaBex.InterfaceState.ChannelState(
                                            string.Format("{0}.{1}-{2}-B{3}", slot, index, type, bChannel.ToString("00")), pair[1]);
                                        if (state.ChannelStates == null)
                                        {
                                            state.ChannelStates = new List<ZendaBex.InterfaceState.ChannelState>();
                                        }
                                        state.ChannelStates.Add(channelState);

                                        string value = pair[1].ToLower();
                                        // A call counts as active unless its lowercased value is
                                        // stopped or contains disconnect or end_of_. For example,
                                        // CONNECTED adds one and END_OF_CALL adds none. Each
                                        // qualifying entry in each file counts separately.
                                        if (value != "stopped" && !value.Contains("disconnect") && !value.Contains("end_of_"))
                                        {
                                            state.CallCount++;
                                        }
                                    }
                                }
                            }
                            // Added even when no BChannelState file matched, in which case it
                            // carries only the layer state and channels.
                            retArray.Add(state);
                        }
                    }
                }
                // The whole list is written as one pipeline object rather than enumerated.
                WriteObject(retArray);
            }
            finally
            {
                // Deletion runs even when the download or the parsing throws.
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
    }
}
