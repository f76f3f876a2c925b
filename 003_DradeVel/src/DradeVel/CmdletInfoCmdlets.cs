/*
 * Five PowerShell cmdlets each build a new ZendaBex.CmdletInfo and write either the whole object
 * or one of its properties to the pipeline, once per input record. Get-ZenriliaCmdletVersion and
 * Get-ZenriliaCmdletFileVersion both write FileVersion, so they return the same value.
 * AssemblyVersion is reached only through Get-ZenriliaCmdletAssemblyVersion.
 */
using System.Management.Automation;

namespace DradeVel
{
    [Cmdlet("Get", "ZenriliaCmdletInfo")]
    public class CmdletInfo : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(new ZendaBex.CmdletInfo());
        }
    }

    [Cmdlet("Get", "ZenriliaCmdletPath")]
    public class CmdletPath : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(new ZendaBex.CmdletInfo().Path);
        }
    }

    [Cmdlet("Get", "ZenriliaCmdletVersion")]
    public class CmdletVersion : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            // Writes FileVersion, the same property that Get-ZenriliaCmdletFileVersion writes
            // below.
            WriteObject(new ZendaBex.CmdletInfo().FileVersion);
        }
    }

    [Cmdlet("Get", "ZenriliaCmdletFileVersion")]
    public class CmdletFileVersion : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(new ZendaBex.CmdletInfo().FileVersion);
        }
    }

    [Cmdlet("Get", "ZenriliaCmdletAssemblyVersion")]
    public class CmdletAssemblyVersion : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(new ZendaBex.CmdletInfo().AssemblyVersion);
        }
    }
}
