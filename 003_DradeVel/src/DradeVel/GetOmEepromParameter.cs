using foam_cswrapper;
using System;
using System.Management.Automation;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet reads a device eeprom parameter.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsCommon.Get, "OmEepromParameter")]
	public class GetOmEepromParameter : ZenriliaCmdlet
	{
		private string _ParName;
		[ValidateNotNullOrEmpty]
		[Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, Position = 1, HelpMessage = "Name of EEPROM parameter to be read")]
		public string Parameter
		{
			get { return _ParName; }
			set { _ParName = value; }
		}

		/// <summary>
		/// Parameter is still mandatory and validated, so binding succeeds, but every call ends in
		/// this exception and nothing is read from the box.
		/// </summary>
		public override void Run()
		{
			// there is a bug in the BU_W03.10_BUG34088 version regarding the paramater name -g and -a
			throw new System.Exception("command not supported anymore");
		}
	}
}
