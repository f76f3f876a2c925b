using System;
using System.IO;
using Microsoft.Win32;

namespace Service.Tests
{
    /// <summary>
    /// Points Mono's registry at a folder of this test run (MONO_REGISTRY_PATH, read on the first
    /// registry access) and writes the service's settings under the HKLM key that Settings reads:
    /// this machine's names, and data and log folders of the run.
    /// </summary>
    internal static class ServiceSetup
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"));
        internal static string DataPath { get { return Path.Combine(Root, "Data"); } }

        static ServiceSetup()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"Software\Priroza\Lync\OMSip2Lync"))
            {
                rk.SetValue("AppDataPath", DataPath);
                rk.SetValue("AppLogPath", Path.Combine(Root, "Log"));
                rk.SetValue("ApplicationID", "omsip2lync");
                rk.SetValue("ApplicationLocalhostFqdn", "localhost");
                rk.SetValue("TrustedAppPort", "5070");
                rk.SetValue("CryptedGateway", "0");
                rk.SetValue("GatewayFqdn", "gateway.test");
                rk.SetValue("GatewayPort", "5067");
                rk.SetValue("RegistrarFQDN", "registrar.test");
                rk.SetValue("RegistrarPort", "5061");
            }
            Directory.CreateDirectory(DataPath);
        }

        /// <summary>Runs the static constructor once.</summary>
        internal static void Ensure()
        {
        }
    }
}
