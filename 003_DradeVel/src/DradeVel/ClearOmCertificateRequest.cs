/*
 * Deletes the certificate request and private key that InitializeOmCertificateRequest leaves in
 * /data/, then writes the text Done.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Clear, "OmCertificateRequest")]
    public class ClearOmCertificateRequest : ZenriliaCmdlet
    {
        public override void Run()
        {
            zenrilia.SftpDeleteFile("/data/", "req.pem");
            zenrilia.SftpDeleteFile("/data/", "tmpkey.pem");
            WriteObject("Done");
        }
    }
}
