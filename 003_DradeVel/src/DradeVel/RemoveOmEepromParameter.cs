using foam_cswrapper;
using System;
using System.Management.Automation;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet removes a device eeprom parameter.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsCommon.Remove, "OmEepromParameter")]
	public class RemoveOmEepromParameter : ZenriliaCmdlet
	{
		private string _ParName;

		[ValidateNotNullOrEmpty]
		[Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, Position = 1, HelpMessage = "Name of EEPROM parameter to be removed")]
		public string Parameter
		{
			get { return _ParName; }
			set { _ParName = value; }
		}

		/// <summary>
		/// Always throws before contacting the box, so no EEPROM parameter is removed. Callers get
		/// a terminating error instead of a result.
		/// </summary>
		public override void Run()
		{
			// there is a bug in the BU_W03.10_BUG34088 version regarding the paramater name -g and -a
			throw new System.Exception("command not supported anymore");
		}
	}
}
