/*
 * Runs openssl s_client on the remote host against Host:Port, with /data/ca.pem as the CA file,
 * and parses marker lines from the output to decide success. The shell script prints
 * ssl_verify_result and openssl_result markers followed by the full s_client log. The loop reads
 * the markers it meets before the first openssl_result line. The returned list carries OK and the
 * whole output, with Successful or Connection failed appended.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;

namespace DradeVel
{
    [Cmdlet(VerbsDiagnostic.Test, "OmRootCertificate")]
    public class TestOmRootCertificate : ZenriliaCmdlet
    {

        private string _Host;
        private string _Port;

        [Parameter(
            Position = 1,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "IP address of host to test certificate against.")
        ]
        [ValidateNotNullOrEmpty()]
        public string Host
        {
            get
            {
                return _Host;
            }
            set
            {
                _Host = value;
            }
        }
        [Parameter(
            Position = 2,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "IP port of host to test certificate against.")
        ]
        [ValidateNotNullOrEmpty()]
        public string Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }
        public override void Run()
        {

            string message = String.Empty;
            bool result = false;

            message = zenrilia.DoCmdSsh(
                @"cd /data; echo 'QUIT' | openssl s_client -CAfile ca.pem -state -showcerts -connect " + 
                QuoteShellArgument(_Host + @":" + _Port) + @" > result 2>&1; if test $? -eq 0; then " + 
                @"grep 'return code: \([0-9]*\)' result | sed -e 's/[^0-9]*\([0-9]\{1,2\}\).*/ssl_verify_result=\1/g'; " + 
                @"echo 'openssl_result=0'; " +
                @"cat result; " +
                @"else echo 'ssl_verify_result=1'; " + 
                @"echo 'openssl_result=1'; cat result; fi; if test -e result; then rm -f result; fi; "
            );

            // A value of -1 means not yet seen; once an openssl_result line is parsed, later lines
            // are ignored.
            int resultConnect = -1;	// Result of the Connection attempt (tcp-only)
	        int resultVerify = -1;	// Result of the SSL handshake and certificate verification
	
	        // Splitting on CR and on LF separately leaves empty entries between CRLF pairs, and
	        // these match neither regex.
	        string[] resultLines = message.Split(new char[] { '\r', '\n' });
	        Regex reResultConnect = new Regex(@"^openssl_result=(\d+)$");
	        Regex reResultVerify = new Regex(@"^ssl_verify_result=(\d+)$");
            foreach (string line in resultLines)
            {
                if (resultConnect < 0)
                {
                    // The verify marker is printed before openssl_result, so it is already parsed
                    // when the outcome is decided. For example, ssl_verify_result=0 followed by
                    // openssl_result=0 gives Successful, while a verify value of 2 gives
                    // Connection failed.
                    if (reResultVerify.IsMatch(line))
                    {
                        resultVerify = Int32.Parse(reResultVerify.Match(line).Groups[1].Value.ToString());
                    } 
                    if (reResultConnect.IsMatch(line))
                    {
                        resultConnect = Int32.Parse(reResultConnect.Match(line).Groups[1].Value.ToString());
                        // The connect value only stops further parsing; success depends on the
                        // verify result alone, and -1 from a missing verify line counts as
                        // failure.
                        if (resultVerify == 0)
                        {
                            message = message + Environment.NewLine + @"Successful";
                            result = true;
                        }
                        else
                        {
                            message = message + Environment.NewLine + @"Connection failed";
                        }
                    }
                }
            }
		
		    // Bring Result string to shape
	        if (!result && String.IsNullOrEmpty(message))
	        {
		        // Reached only when the SSH output was empty, since any other output is already in
		        // message.
		        message = "Test failed";
	        } else if (result && String.IsNullOrEmpty(message)) 
	        {
		        message = "Test succeeded";
	        }
	
	        // Return depending on options and intentions
	        {
		        ZendaBex.NameValueList resultList = new ZendaBex.NameValueList();
                resultList.Add(new ZendaBex.NameValue(@"OK", result.ToString()));
                resultList.Add(new ZendaBex.NameValue(@"Result", message));
		        WriteObject(resultList);
	        }
        }

        // Wraps a value in single quotes so the remote shell treats it as one literal argument
        private static string QuoteShellArgument(string value)
        {
            if (value == null)
            {
                return @"''";
            }
            return @"'" + value.Replace(@"'", @"'\''") + @"'";
        }
    }
}
