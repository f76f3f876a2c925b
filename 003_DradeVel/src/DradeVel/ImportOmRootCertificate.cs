/*
 * Uploads a root CA certificate to /data/tmpca.pem and converts it to PEM with openssl on the
 * remote host, using the same format detection as ImportOmCertificate. If an Unknown output line
 * appears, a failure message is set. Otherwise a fixed OPENSSL_VERIFYROOTCA_EXIT:=0 marker goes
 * through zenrilia.Cert_HandleMessage, which supplies the OK flag and Result text. The cmdlet does
 * no check against a private key.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsData.Import, "OmRootCertificate")]
    public class ImportOmRootCertificate : ZenriliaCmdlet
    {
        /// <summary>
        /// The local path of the certificate, uploaded as tmpca.pem.
        /// </summary>
        private string _CertFile;

        /// <summary>
        /// Filename of certificate to be imported.
        /// </summary>
        [Parameter(
            Position = 1,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Full Path to certificate file (*.cer,*.pem, *.p7b).")
        ]
        [ValidateNotNullOrEmpty()]
        public string CertificateFile
        {
            get
            {
                return _CertFile;
            }
            set
            {
                _CertFile = value;
            }
        }

        public override void Run()
        {
            string message = String.Empty;
            // Stays false unless Cert_HandleMessage sets it, and that call is reached only after
            // the upload and the format check pass.
            bool result = false;
            // Try to import certificate
            try
            {
                zenrilia.SftpDeleteFile("/data/", "tmpca.pem");
                // Import root CA
                if (!zenrilia.SftpUploadFile("/data/", "tmpca.pem", _CertFile)) 
                {
                    // On upload failure result stays false with this message, so OK is False and
                    // no remote commands run.
                    message = @"import failed ";
                } else 
                {
                    // Identify certificate type and convert it to PEM if needed
                    message = zenrilia.DoCmdSsh(
                        @"cd /data; " +
                        @"if test $(cat tmpca.pem | grep -E 'BEGIN.* CERTIFICATE' | wc -l) -eq 0; then " +
                        @"openssl x509 -inform der -in tmpca.pem -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpca.pem; echo 'DER'; " +
                        @"else openssl pkcs7 -inform DER -in tmpca.pem -print_certs -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpca.pem; echo 'P7B DER'; " +
                        @"else echo 'Unknown'; fi; fi; " +
                        @"else " +
                        @"openssl pkcs7 -inform PEM -in tmpca.pem -print_certs -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpca.pem; echo 'P7B PEM'; " +
                        @"else echo 'PEM'; fi; fi;"
                    );
                    // The echoed command holds the word too, so only a whole output line counts.
                    if (message != null && Array.IndexOf(message.Split(new string[] { "\r\n" }, StringSplitOptions.None), "Unknown") >= 0)
                    {
                        // Whole CRLF-separated lines are compared, so only a line that reads
                        // exactly Unknown fails the import, and result stays false here.
                        message = @"import failed: unknown certificate format";
                    } else
                    {
                        // Skip evaluation: root CA doesn't have CN=
                        message = zenrilia.DoCmdSsh(
                            @"echo OPENSSL_VERIFYROOTCA_EXIT:=0"
                        );
                        // This result depends only on the fixed marker; unknown formats are
                        // rejected above.
                        message = zenrilia.Cert_HandleMessage(message, out result);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // The fallback texts apply only when message is empty; for example, the unknown-format
            // branch keeps its own message and OK is False.
            if (!result && String.IsNullOrEmpty(message))
            {
                message = "Import failed";
            }
            else if (result && String.IsNullOrEmpty(message))
            {
                message = "Import succeeded";
            }
            // Returned as a two-entry list, OK and then Result, the same as ImportOmCertificate.
            ZendaBex.NameValueList resultList = new ZendaBex.NameValueList();
            resultList.Add(new ZendaBex.NameValue(@"OK", result.ToString()));
            resultList.Add(new ZendaBex.NameValue(@"Result", message));
            WriteObject(resultList);
        }
    }
}
