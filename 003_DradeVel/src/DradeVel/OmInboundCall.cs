/*
 * Three cmdlets drive an inbound call test through marker files in the gateway's /tmp/.
 * Test-OmInboundCall writes an empty dialtest file, Get-OmInboundCallResult polls for
 * dialtest.done, and Stop-OmInboundCall removes both. A typical sequence is Test, then Get
 * repeated until it reports success, then Stop.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using ZendaBex;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmInboundCallResult")]
    public class GetOmInboundCallResult : ZenriliaCmdlet
    {
        /// <summary>
        /// Static and shared across instances, so it is reset to 'inactive' at the start of each
        /// Run.
        /// </summary>
        private static string result = null;
        public override void Run()
        {
            result = "inactive";
            try
            {

                if (zenrilia.SftpGetFileSize("/tmp/", "dialtest.done") >= 0L)
                {
                    // The done marker is consumed here. A later poll reports 'wait for call' while
                    // dialtest remains, or 'inactive' after Stop.
                    zenrilia.SftpDeleteFile("/tmp/", "dialtest.done");
                    result = "successfull";
                }
                else 
                if (zenrilia.SftpGetFileSize("/tmp/", "dialtest") >= 0L)
                {
                    result = "wait for call";
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            WriteObject(result);
            return;
        }
    }

    [Cmdlet(VerbsLifecycle.Stop, "OmInboundCall")]
    public class StopOmInboundCall : ZenriliaCmdlet
    {
        public override void Run()
        {
            try
            {
                zenrilia.SftpDeleteFile("/tmp/", "dialtest");
                zenrilia.SftpDeleteFile("/tmp/", "dialtest.done");
            }
            catch (Exception e)
            {

                throw e;
            }
            WriteObject("stopped");
            return;
        }
    }

    [Cmdlet(VerbsDiagnostic.Test, "OmInboundCall")]
    public class TestOmInboundCall : ZenriliaCmdlet
    {
        public override void Run()
        {
            try
            {
                // Clearing an old done marker first keeps a previous test's result from being
                // reported for this one.
                zenrilia.SftpDeleteFile("/tmp/", "dialtest.done");
                zenrilia.SftpWriteTextFile("/tmp/", "dialtest", null);
            }
            catch (Exception e)
            {

                throw e;
            }
            WriteObject("");
            return;
        }
    }
}
