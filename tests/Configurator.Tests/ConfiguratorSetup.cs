using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The view models share static state (Settings.Default, DefaultUser, Messenger.Default, licence).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    /// <summary>
    /// Points Mono's registry at a folder of this test run (MONO_REGISTRY_PATH, read on the first
    /// registry access) and writes the settings the configurator reads under HKLM: data and log
    /// folders of the run and fixed names, so no lookup leaves this machine.
    /// </summary>
    internal static class ConfiguratorSetup
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "configurator-tests-" + Guid.NewGuid().ToString("N"));
        internal static string DataPath { get { return Path.Combine(Root, "Data"); } }
        internal static string LogPath { get { return Path.Combine(Root, "Log"); } }
        internal const string Key = @"Software\Priroza\Lync\OMSip2Lync";

        static ConfiguratorSetup()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Key))
            {
                rk.SetValue("AppDataPath", DataPath);
                rk.SetValue("AppLogPath", LogPath);
                rk.SetValue("ApplicationLocalhostFqdn", "localhost");
                rk.SetValue("GatewayFqdn", "gateway.test");
                rk.SetValue("GatewayPort", "5067");
                rk.SetValue("RegistrarFQDN", "registrar.test");
                rk.SetValue("RegistrarPort", "5061");
            }
            Directory.CreateDirectory(DataPath);
            Directory.CreateDirectory(LogPath);
        }

        /// <summary>Runs the static constructor once.</summary>
        internal static void Ensure()
        {
        }

        internal static string DataFile(string name)
        {
            return Path.Combine(DataPath, name);
        }
    }
}
