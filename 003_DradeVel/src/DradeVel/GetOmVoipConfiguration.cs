/*
 * Downloads config.cfg from the device's /data/ folder over SFTP into a local temp file, parses it
 * into a CsFoamDataUnit tree and writes one NameValueList of voice settings to the pipeline.
 * Boolean keys are shown as "on" or "off", string keys fall back to "unknown" when absent, and the
 * two codec records are reduced to a short letter string. The temp file is deleted in the finally
 * block on success and on failure.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Text;

using foam_cswrapper;
using ZendaBex;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmVoipConfiguration")]
    public class GetOmVoipConfiguration : ZenriliaCmdlet
    {
        /// <summary>
        /// Receives the error code from every getter by ref; this cmdlet does not branch on it.
        /// </summary>
        static int iErr = 0;

        public override void Run()
        {
            NameValueList list = new NameValueList();
            // Reused as the target for both codec lookups, so its contents are overwritten by each
            // getSubUnit call.
            CsFoamDataUnit sbaCodec = new CsFoamDataUnit();

            String tempFile = SafeFileStream.GetTempFile("zenrilia");

            try
            {
                zenrilia.SftpDownloadFile("/data/", "config.cfg", tempFile);
                CsFoamDataUnit myFDU = new CsFoamDataUnit(true);
                myFDU.readData(tempFile);

                // When the file does not parse, the list stays empty but is still written to the
                // pipeline.
                if (myFDU.isData())
                {
                    bool vad = myFDU.getBool("Box.VoiceActivityDectection", false, ref iErr);
                    list.Add(new NameValue("VAD", vad ? "on" : "off"));

                    // Falls back to 50 when the key is absent.
                    UInt16 pt = myFDU.getUShort("Box.VoipPacketTime", 50, ref iErr);
                    list.Add(new NameValue("PacketTime", pt.ToString()));

                    bool ec = myFDU.getBool("Box.VoipEchoCanceller", false, ref iErr);
                    list.Add(new NameValue("EchoCanceller", ec ? "on" : "off"));

                    String em = myFDU.getString("Box.earlyMedia", "unknown", ref iErr);
                    list.Add(new NameValue("EarlyMedia", em));

                    String ep = myFDU.getString("Box.earlyProgress", "unknown", ref iErr);
                    list.Add(new NameValue("EarlyProgress", ep));

                    String srtp = myFDU.getString("Box.SipSupportSRTP", "unknown", ref iErr);
                    list.Add(new NameValue("SRTP", srtp));

                    // The codec summary appears only when there are exactly two records. Each
                    // active record adds one letter in index order. For example, active pcmu at
                    // index 0 and active pcma at index 1 give "ua". Inactive records and other
                    // codec strings add nothing, so "u" alone is also possible.
                    int num = myFDU.getMemberCount("Box.Codecs");
                    if (num == 2)
                    {
                        StringBuilder sb = new StringBuilder();

                        if (myFDU.getSubUnit("Box.Codecs", 0, ref sbaCodec))
                        {
                            if (sbaCodec.getBool("Active", false, ref iErr))
                            {
                                String sba = sbaCodec.getString("Codec", "", ref iErr);
                                if (sba == "pcma/8000") sb.Append("a");
                                if (sba == "pcmu/8000") sb.Append("u");
                            }
                        }

                        if (myFDU.getSubUnit("Box.Codecs", 1, ref sbaCodec))
                        {
                            if (sbaCodec.getBool("Active", false, ref iErr))
                            {
                                String sba = sbaCodec.getString("Codec", "", ref iErr);
                                if (sba == "pcma/8000") sb.Append("a");
                                if (sba == "pcmu/8000") sb.Append("u");
                            }
                        }

                        list.Add(new NameValue("Codecs", sb.ToString()));
                    }
                }

                WriteObject(list);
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
    }
}
