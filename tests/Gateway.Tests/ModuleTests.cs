/*
 * Drives the PowerShell module inside the test process. Module reads the module's parent folder
 * from an assembly metadata entry, puts it on PSModulePath, and opens PowerShell instances whose
 * initial session state imports the module by name. Run executes a script in a fresh instance and
 * returns its output, while FirstError runs a script and unwraps the underlying exception of its
 * first error. The tests check version information, time zone names, a cmdlet that refuses to run,
 * and the failure of a device cmdlet when nothing answers.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// Runs scripts in a runspace that imports the OfficeMaster module by name from 003's output.
    /// The module keeps its gateway connection in statics, so its tests share one collection.
    /// </summary>
    public static class Module
    {
        /// <summary>
        /// Single throws unless exactly one ModuleParent metadata entry exists, so a missing build
        /// setting fails every test when Module is first used.
        /// </summary>
        public static readonly string Parent = typeof(Module).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ModuleParent").Value;
        public static readonly string Folder = Path.Combine(Parent, "OfficeMaster");

        public static PowerShell Open()
        {
            string path = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            // The folder is added only if it is not already listed, so repeated Open calls do not
            // grow the variable. It must be in place before the import below resolves the module
            // by name.
            if (!path.Split(Path.PathSeparator).Contains(Parent))
                Environment.SetEnvironmentVariable("PSModulePath", Parent + Path.PathSeparator + path);
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule("OfficeMaster");
            return PowerShell.Create(iss);
        }

        public static Collection<PSObject> Run(string script)
        {
            using (PowerShell ps = Open())
                return ps.AddScript(script).Invoke();
        }

        /// <summary>The exception of the script's first error, unwrapped from PowerShell's.</summary>
        public static Exception FirstError(PowerShell ps, string script)
        {
            ps.AddScript(script).Invoke();
            Assert.NotEmpty(ps.Streams.Error);
            Exception e = ps.Streams.Error[0].Exception;
            // Cmdlet failures can arrive wrapped in CmdletInvocationException, possibly more than
            // once. The loop stops at the first other type or when no inner exception is left.
            while (e is CmdletInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e;
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running at the same time as other
    /// collections.
    /// </summary>
    [CollectionDefinition("OfficeMaster", DisableParallelization = true)]
    public class OfficeMasterCollection { }

    [Collection("OfficeMaster")]
    public class ModuleTests
    {
        [Fact]
        public void CmdletInfo_GivesTheModulesFileAndVersions()
        {
            string dll = Path.Combine(Module.Folder, "DradeVel.dll");
            string fileVersion = FileVersionInfo.GetVersionInfo(dll).FileVersion;
            Version assemblyVersion = AssemblyName.GetAssemblyName(dll).Version;

            // The info object and the separate cmdlets must all agree with the file version and
            // assembly version read from the DLL on disk.
            var info = Module.Run("Get-ZenriliaCmdletInfo").Single();
            Assert.Equal(dll, info.Properties["Path"].Value);
            Assert.Equal(fileVersion, info.Properties["FileVersion"].Value);
            Assert.Equal(assemblyVersion, info.Properties["AssemblyVersion"].Value);

            Assert.Equal(dll, Module.Run("Get-ZenriliaCmdletPath").Single().BaseObject);
            Assert.Equal(fileVersion, Module.Run("Get-ZenriliaCmdletVersion").Single().BaseObject);
            Assert.Equal(fileVersion, Module.Run("Get-ZenriliaCmdletFileVersion").Single().BaseObject);
            Assert.Equal(assemblyVersion, Module.Run("Get-ZenriliaCmdletAssemblyVersion").Single().BaseObject);
        }

        [Fact]
        public void TimeZoneNames_ListTheSystemsZones()
        {
            var names = Module.Run("Get-OmTimeZoneNames | ForEach-Object { $_ }").Select(o => (string)o.BaseObject).ToList();
            Assert.Contains("Europe/Berlin", names);
            Assert.Contains("Asia/Kolkata", names);
            // A duplicate zone name would make the distinct count smaller than the list count.
            Assert.Equal(names.Count, names.Distinct().Count());
        }

        [Fact]
        public void EepromCmdlet_FailsAsNotSupported()
        {
            using (PowerShell ps = Module.Open())
                Assert.Equal("command not supported anymore", Module.FirstError(ps, "Get-OmEepromParameter -Identity 127.0.0.2 -Parameter SERNUM").Message);
        }

        [Fact]
        public void DeviceCmdlet_WhereNoBoxAnswers_EndsInTheConnectionFailure()
        {
            // a port on 127.0.0.2 that nothing listens on
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            // Binding port 0 and stopping at once leaves a port that refuses connections. The port
            // reaches the cmdlet through an environment variable that must be set before the
            // cmdlet runs.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("JSCAPE_SSH_PORT", port.ToString());

            using (PowerShell ps = Module.Open())
            {
                // The failure must be an SSH exception whose inner SocketException reports
                // ConnectionRefused. A timeout or any other socket error fails the test.
                Exception cause = Module.FirstError(ps, "Get-OmDateTime -Identity 127.0.0.2 -UserName root -UserPassword omc -ShellPrompt '#' -Timeout 1000");
                Assert.Equal("Jscape.Ssh.SshException", cause.GetType().FullName);
                Assert.Equal(SocketError.ConnectionRefused, Assert.IsAssignableFrom<SocketException>(cause.InnerException).SocketErrorCode);
                // the native data library loaded: no warning from the connection set-up
                Assert.Empty(ps.Streams.Warning);
            }
        }
    }
}
