using System.Management.Automation;

namespace DradeVel
{
	[Cmdlet(VerbsCommon.Get, "OmIpAddress")]
	public class GetOmIpAddress : ZenriliaCmdlet
	{
		/// <summary>
		/// Writes the address this Zenrilia instance holds for the box.
		/// </summary>
		public override void Run()
		{
			WriteObject(zenrilia.ZenriliaIpAddress);
		}
	}
}
