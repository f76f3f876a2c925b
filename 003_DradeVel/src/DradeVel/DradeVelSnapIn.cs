using System.ComponentModel;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace DradeVel
{
	/// <summary>
	/// Registers the CmdLets and Providers in this assembly when this assembly is registered
	/// with InstallUtil.
	/// </summary>
	[RunInstaller(true)]
	public class DradeVelSnapIn : PSSnapIn
	{

		/// <summary>
		/// Create an instance of the DradeVelSnapIn class.
		/// </summary>
		public DradeVelSnapIn() : base()
		{
		}

		/// <summary>
		/// Get the name of the snap-in. This name is used for registration. 
		/// /// It should be the short name for the snap-in. E.g. MyCompany.MySnapin. 
		/// /// This name is case-insensitive. 
		/// /// </summary> 
		public override string Name
		{
			get
			{
				// Snap-in registration and Add-PSSnapin identify the snap-in by this name, so
				// changing it invalidates existing registrations and any scripts that load it by
				// name.
				return "DradeVelCmdlets";
			}
		}

		/// <summary> 
		/// Get the vendor of the snap-in. 
		/// /// This only displayed for information to the user. 
		/// /// </summary> 
		public override string Vendor
		{
			get
			{
				return "Contoso Systems";
			}
		}

		/// <summary> 
		/// Gets resource information for vendor. 
		/// /// A string containing information of the form <resource DLL name>,<resource ID>. 
		/// /// </summary> 
		public override string VendorResource
		{
			get
			{
				// Must keep the "resource DLL name,resource ID" form that the base class documents
				// for this property.
				return "DradeVelCmdlets,Contoso Systems";
			}
		}

		/// <summary> 
		/// Get a description of the snap-in. 
		/// /// </summary> 
		public override string Description
		{
			get
			{
				return "Registers the CmdLets and Providers in this assembly";
			}
		}

		/// <summary> 
		/// Gets resource information for description. 
		/// /// A string containing information of the form <resource DLL name>,<resource ID> 
		/// /// </summary> 
		public override string DescriptionResource
		{
			get
			{
				// Same "resource DLL name,resource ID" form as VendorResource.
				return "DradeVel,Registers the CmdLets and Providers in this assembly";
			}
		}
	}
}
