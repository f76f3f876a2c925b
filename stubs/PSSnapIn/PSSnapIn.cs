// Stand-in for System.Management.Automation.PSSnapIn of Windows PowerShell 5.1: the base class of a
// snap-in's registration data. PowerShell 7 has no snap-ins; pwsh loads DradeVel as a module.
// Only the members that DradeVelSnapIn overrides.
namespace System.Management.Automation
{
    /// <summary>
    /// Registration data of a snap-in: its name, vendor and description.
    /// </summary>
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }

        public abstract string Vendor { get; }

        public virtual string VendorResource
        {
            get { return null; }
        }

        public abstract string Description { get; }

        public virtual string DescriptionResource
        {
            get { return null; }
        }
    }
}
