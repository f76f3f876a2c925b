/*
 * Accepts a mandatory EEPROM parameter name and value but performs no device action: Run always
 * throws an exception saying the command is no longer supported. Both parameters are bound and
 * checked as non-empty before Run, so a call that lacks either fails at binding.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Set, "OmEepromParameter")]
    public class SetOmEepromParameter : ZenriliaCmdlet
    {
        private string _ParName;
        private string _ParValue;

        [Parameter(
            Position = 1,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Name of EEPROM parameter to be written")
        ]
        [ValidateNotNullOrEmpty()]
        public string Parameter
        {
            get
            {
                return _ParName;
            }
            set
            {
                _ParName = value;
            }
        }
        [Parameter(
            Position = 2,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "New parameter value")
        ]
        [ValidateNotNullOrEmpty()]
        public string Value
        {
            get
            {
                return _ParValue;
            }
            set
            {
                _ParValue = value;
            }
        }
        public override void Run()
        {
            // Thrown on every call; neither Parameter nor Value is read.
            throw new Exception("command not supported anymore");
        }
    }
}
