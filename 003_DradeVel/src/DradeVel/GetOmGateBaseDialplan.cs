/*
 * Writes whatever zenrilia.GetBaseDialPlan returns as one output object; the cmdlet takes no
 * parameters and does no processing.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmGateBaseDialplan")]
    public class GetOmGateBaseDialplan : ZenriliaCmdlet
    {
        public override void Run()
        {
            WriteObject(zenrilia.GetBaseDialPlan());
        }
    }
}
