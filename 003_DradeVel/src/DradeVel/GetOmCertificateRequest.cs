/*
 * Reads the certificate request text from /data/req.pem over SFTP and writes a name-value list
 * holding an OK flag and a Result entry. If the file text is null or empty, OK is False and Result
 * carries an error message; otherwise OK is True and Result is the request text itself.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmCertificateRequest")]
    public class GetOmCertificateRequest : ZenriliaCmdlet
    {
        public override void Run()
        {
            string message = String.Empty;
            ZendaBex.NameValueList result = new ZendaBex.NameValueList();
            try
            {
                //Read file from Media Gateway
                string responseText = zenrilia.SftpReadTextFile(
                    @"/data/", @"req.pem");
                // Verify existence of the certificate file
                if (String.IsNullOrEmpty(responseText))
                {
                    message = @"can't read certificate request file ";
                    result.Add(new ZendaBex.NameValue(@"OK", false.ToString()));                    
                }
                else
                {
                    message = responseText;
                    result.Add(new ZendaBex.NameValue(@"OK", true.ToString()));
                } // End if-else (in !exists)
                // Result is added after either branch, so the list always holds OK first and then
                // Result.
                result.Add(new ZendaBex.NameValue(@"Result", message));
            }// End try
            catch (Exception e)
            {
                throw e;
            }
            WriteObject(result);
        }// End Run()
    }
}
