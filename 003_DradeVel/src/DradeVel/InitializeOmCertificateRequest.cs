/*
 * Builds an openssl req configuration from the cmdlet parameters, writes it to /data/cert.config
 * over SFTP, and runs openssl on the remote host to create a new 2048-bit RSA key in tmpkey.pem
 * and a certificate request in req.pem. The command's exit status is echoed as an
 * OPENSSL_NEWREQUEST_EXIT marker, which zenrilia.Cert_HandleMessage turns into the OK flag and
 * Result text. GetOmCertificateRequest reads these files, ImportOmCertificate checks against them,
 * and ClearOmCertificateRequest deletes them.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace DradeVel
{
    [Cmdlet(VerbsData.Initialize, "OmCertificateRequest")]
    public class InitializeOmCertificateRequest : ZenriliaCmdlet
    {
        /// <summary>
        /// Only CommonName is mandatory; each other subject field stays null and is left out of the
        /// config unless it is given.
        /// </summary>
        private string _CommonName = null;
        private string _Email = null;
        private string _Country = null;
        private string _Province = null;
        private string _Locality = null;
        private string _OrgName = null;
        private string _OrgUnit = null;

        /// <summary>
        /// Get/sets the Common Name for Certificate
        /// </summary>
        [Parameter(
            Position = 1,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Certificates Common Name.")
        ]
        [ValidateNotNullOrEmpty()]
        public string CommonName
        {
            get
            {
                return _CommonName;
            }
            set
            {
                _CommonName = value;
            }
        }

        /// <summary>
        /// Get/Sets the Email address for Certificate generation.
        /// </summary>
        [Parameter(
            Position = 2,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "E-mail address."
            )]
        [ValidateNotNullOrEmpty()]
        public string EmailAddress
        {
            get
            {
                return _Email;
            }
            set
            {
                _Email = value;
            }
        }

        /// <summary>
        /// Get/Sets Country for Certificate.
        /// </summary>
        [Parameter(
            Position = 3,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Country short name (e.g. US, DE)."
            )]
        [ValidateNotNullOrEmpty()]
        public string CountryName
        {
            get
            {
                return _Country;
            }
            set
            {
                _Country = value;
            }
        }

        /// <summary>
        /// Get/Sets Province for Certificate.
        /// </summary>
        [Parameter(
            Position = 4,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "State or Province."
            )]
        [ValidateNotNullOrEmpty()]
        public string StateProvince
        {
            get
            {
                return _Province;
            }
            set
            {
                _Province = value;
            }
        }

        /// <summary>
        /// Get/Sets Locality for Certificate.
        /// </summary>
        [Parameter(
            Position = 5,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Locality name."
            )]
        [ValidateNotNullOrEmpty()]
        public string Locality
        {
            get
            {
                return _Locality;
            }
            set
            {
                _Locality = value;
            }
        }

        /// <summary>
        /// Get/Sets Organization Name for Certificate.
        /// </summary>
        [Parameter(
            Position = 6,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Organization Name."
            )]
        [ValidateNotNullOrEmpty()]
        public string OrgName
        {
            get
            {
                return _OrgName;
            }
            set
            {
                _OrgName = value;
            }
        }

        /// <summary>
        /// Get/Sets Organization Unit for Certificate.
        /// </summary>
        [Parameter(
            Position = 7,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Organization Unit."
            )]
        [ValidateNotNullOrEmpty()]
        public string OrgUnit
        {
            get
            {
                return _OrgUnit;
            }
            set
            {
                _OrgUnit = value;
            }
        }

        public override void Run()
        {
            string response = String.Empty;

            // The config has a [req] section that points at a [req_dn] section holding the subject
            // fields.
            StringBuilder cfgText = new StringBuilder();
            // With prompt=no, openssl takes the subject from req_dn without asking;
            // encrypt_key=no, together with -nodes, writes the private key unencrypted.
            cfgText.AppendLine(@"[req]");
            cfgText.AppendLine(@"encrypt_key=no");
            cfgText.AppendLine(@"distinguished_name=req_dn");
            cfgText.AppendLine(@"prompt=no");
            cfgText.AppendLine();
            cfgText.AppendLine(@"[req_dn]");

            // Each field is appended as NAME=value only when set, always in the order CN, C,
            // emailAddress, L, O, OU, ST and regardless of parameter position. For example,
            // CommonName gw1 and CountryName DE give the lines CN=gw1 and C=DE.
            if (!String.IsNullOrEmpty(_CommonName))
            {
                cfgText.AppendLine(@"CN=" + _CommonName);
            }
            if (!String.IsNullOrEmpty(_Country))
            {
                cfgText.AppendLine(@"C=" + _Country);
            }
            if (!String.IsNullOrEmpty(_Email))
            {
                cfgText.AppendLine(@"emailAddress=" + _Email);
            }
            if (!String.IsNullOrEmpty(_Locality))
            {
                cfgText.AppendLine(@"L=" + _Locality);
            }
            if (!String.IsNullOrEmpty(_OrgName))
            {
                cfgText.AppendLine(@"O=" + _OrgName);
            }
            if (!String.IsNullOrEmpty(_OrgUnit))
            {
                cfgText.AppendLine(@"OU=" + _OrgUnit);
            }
            if (!String.IsNullOrEmpty(_Province))
            {
                cfgText.AppendLine(@"ST=" + _Province);
            }


            // The whole config text, with every subject value supplied, is logged on the verbose
            // stream.
            WriteVerbose( String.Format("Certificate request: {0} ", cfgText.ToString()) );
            // Any earlier config is deleted first; if writing the new one fails, openssl is not
            // run.
            zenrilia.SftpDeleteFile("/data/", "cert.config");
            if (zenrilia.SftpWriteTextFile("/data/", "cert.config", cfgText.ToString())) {
                // -keyout and -out name tmpkey.pem and req.pem, and $? captures openssl's exit
                // code for the marker, which reads OPENSSL_NEWREQUEST_EXIT:=0 when openssl exits
                // with 0.
                response = zenrilia.DoCmdSsh(
                    @"cd /data; openssl req -new -newkey rsa:2048 -nodes -keyout tmpkey.pem -out req.pem -config cert.config; echo OPENSSL_NEWREQUEST_EXIT:=$?;"
                    );
            }
            // If the config write failed, Cert_HandleMessage receives String.Empty instead of
            // command output, and its results still fill OK and Result.
            bool requestSuccess = false;
            response = zenrilia.Cert_HandleMessage(response, out requestSuccess);
            // Output is a two-entry list, OK and then Result.
            ZendaBex.NameValueList result = new ZendaBex.NameValueList();
            result.Add(new ZendaBex.NameValue(@"OK", requestSuccess.ToString()));
            result.Add(new ZendaBex.NameValue(@"Result", response));
            WriteObject(result);
        }
    }
}
