/*
 * Writes the result of zenrilia.GetVersion() to the pipeline unchanged.
 */
using System.Management.Automation;

namespace DradeVel
{
	[Cmdlet(VerbsCommon.Get, "OmVersion")]
	public class GetOmVersion : ZenriliaCmdlet
	{
		public override void Run()
		{
			WriteObject(zenrilia.GetVersion());
		}
	}
}
