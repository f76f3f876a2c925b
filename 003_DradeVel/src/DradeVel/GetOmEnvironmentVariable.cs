using System.Management.Automation;
using ZendaBex;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet reads the specified zenrilia environment variable.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsCommon.Get, "OmEnvironmentVariable")]
	public class GetOmEnvironmentVariable : ZenriliaCmdlet
	{
		private string _EnvVar;
		[Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, Position = 1, HelpMessage = "Name of environment variable")]
		[ValidateNotNullOrEmpty]
		public string Variable
		{
			get { return _EnvVar; }
			set { _EnvVar = value; }
		}

		/// <summary>
		/// Output is a NameValue, so it prints as "name=value" and pipes onward by Name and Value.
		/// </summary>
		public override void Run()
		{
			WriteObject(new NameValue(Variable, zenrilia.GetEnv(Variable)));
		}
	}
}
