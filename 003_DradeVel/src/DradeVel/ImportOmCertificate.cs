/*
 * Uploads a signed certificate to /data/tmpcert.pem, converts it to PEM with openssl on the remote
 * host, and checks that its public key matches tmpkey.pem, the key written by
 * InitializeOmCertificateRequest. The check's marker output goes to zenrilia.Cert_HandleMessage,
 * whose output sets the OK flag and Result text of the returned list.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsData.Import, "OmCertificate")]
    public class ImportOmCertificate : ZenriliaCmdlet
    {
        /// <summary>
        /// The local path of the certificate, passed to SftpUploadFile.
        /// </summary>
        private string _CertFile = null;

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
            bool result = false;
            // Try to import certificate
            try
            {
                zenrilia.SftpDeleteFile("/data/", "tmpcert.pem");
                // If the upload fails, the message is set and result stays false. Otherwise the
                // file is converted: with no BEGIN ... CERTIFICATE line it is tried as DER X.509
                // and then as DER PKCS#7; with one, it is tried as a PEM PKCS#7 bundle and falls
                // back to plain PEM. Each successful conversion replaces tmpcert.pem.
                if (!zenrilia.SftpUploadFile("/data/", "tmpcert.pem", _CertFile))
                {
                    message = @"import failed ";
                }
                else
                {
                    // Identify certificate type and convert it to PEM if needed
                    message = zenrilia.DoCmdSsh(
                        @"cd /data; " +
                        @"if test $(cat tmpcert.pem | grep -E 'BEGIN.* CERTIFICATE' | wc -l) -eq 0; then " +
                        @"openssl x509 -inform der -in tmpcert.pem -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpcert.pem; echo 'DER'; " +
                        @"else openssl pkcs7 -inform DER -in tmpcert.pem -print_certs -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpcert.pem; echo 'P7B DER'; " +
                        @"else echo 'Unknown'; fi; fi; " +
                        @"else " +
                        @"openssl pkcs7 -inform PEM -in tmpcert.pem -print_certs -out dummy.pem; if test $? -eq 0; then mv dummy.pem tmpcert.pem; echo 'P7B PEM'; " +
                        @"else echo 'PEM'; fi; fi;"
                    );
                    // Verify that the certificate matches the private key of the request
                    message = zenrilia.DoCmdSsh(
                        @"cd /data; " +
                        @"if test $((openssl x509 -noout -modulus -in tmpcert.pem | openssl md5; openssl rsa -noout -modulus -in tmpkey.pem | openssl md5) " + 
                        @"| uniq | wc -l) -eq 1; " +
                        @"then echo OPENSSL_VERIFYCERT_EXIT:=0; " +
                        @"else echo OPENSSL_VERIFYCERT_EXIT:=1; fi;"
                    );
                    // The check prints an md5 of the certificate's modulus and one of the key's
                    // modulus. Equal digests collapse to one line under uniq, which echoes
                    // OPENSSL_VERIFYCERT_EXIT:=0; otherwise the marker is :=1. The out flag from
                    // this call becomes OK.
                    message = zenrilia.Cert_HandleMessage(message, out result);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // The fallback texts apply only when message is empty: a false result gives Import
            // failed and a true one gives Import succeeded.
            if (!result && String.IsNullOrEmpty(message))
            {
                message = "Import failed";
            }
            else if (result && String.IsNullOrEmpty(message))
            {
                message = "Import succeeded";
            }
            // The output is always a two-entry list, OK and then Result, the same as the other
            // certificate cmdlets.
            ZendaBex.NameValueList resultList = new ZendaBex.NameValueList();
            resultList.Add(new ZendaBex.NameValue(@"OK", result.ToString()));
            resultList.Add(new ZendaBex.NameValue(@"Result", message));
            WriteObject(resultList);
        }
    }
}
