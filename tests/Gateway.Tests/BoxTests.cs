/*
 * Runs the gateway module's PowerShell cmdlets against a box and checks both their output and the
 * files the box writes under Box.Root. Box prefixes every script with login variables and $b for
 * the box address; Lines and Pairs flatten pipeline output into strings or Name/Value maps.
 * RunInClientNamespace starts a separate pwsh inside a network namespace so broadcast discovery
 * can reach the box, and Openssl runs openssl and asserts it succeeds. Tests that change the box
 * reset its time, zone or DHCP setting and restore the fixture configuration in finally, and
 * sharing one xUnit collection keeps them from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// The stand-in box of stubs/box (./build.sh starts it): 10.77.0.2 from this machine, 10.77.1.2
    /// from its discovery namespace omgcli, its files under /tmp/omgbox/root.
    /// </summary>
    public static class Box
    {
        public const string Ip = "10.77.0.2";
        /// <summary>
        /// Three folders above Module.Parent.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Module.Parent, "..", "..", ".."));
        /// <summary>
        /// The box's file tree; OMGBOX_STATE overrides the default parent folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Environment.GetEnvironmentVariable("OMGBOX_STATE") ?? "/tmp/omgbox", "root");
        /// <summary>
        /// The configuration RestoreConfig puts back after tests that change the box.
        /// </summary>
        public static readonly string Fixture = Path.Combine(Repo, "stubs", "box", "data", "config.cfg");
        /// <summary>
        /// Prepended to every script: defines the login variables and $b, so scripts just pass $b
        /// as the box.
        /// </summary>
        private const string Login = "$ZenriliaUserName = 'root'; $ZenriliaUserPassword = 'omc'; $ZenriliaShellPrompt = '#'; $b = '" + Ip + "'\n";

        public static Collection<PSObject> Run(string script)
        {
            // Clears JSCAPE_SSH_PORT in this process before every run, so no value set earlier
            // carries into the script.
            Environment.SetEnvironmentVariable("JSCAPE_SSH_PORT", null);
            return Module.Run(Login + script);
        }

        /// <summary>The script's output, lists unrolled, as strings.</summary>
        public static List<string> Lines(string script)
        {
            // The first ForEach-Object unrolls returned lists one level, the second turns each
            // item into a string through interpolation, so every BaseObject casts to string.
            return Run(script + " | ForEach-Object { $_ } | ForEach-Object { \"$_\" }").Select(o => (string)o.BaseObject).ToList();
        }

        /// <summary>The NameValue pairs a cmdlet writes.</summary>
        public static Dictionary<string, string> Pairs(string script)
        {
            // The leading comma wraps each pair as one array so the pipeline does not unroll it;
            // ToDictionary throws if a name appears twice.
            return Run(script + " | ForEach-Object { $_ } | ForEach-Object { ,@($_.Name, $_.Value) }")
                .Select(o => (object[])o.BaseObject).ToDictionary(p => (string)p[0], p => (string)p[1]);
        }

        public static void RestoreConfig()
        {
            Run("Restore-OmGateConfiguration $b -Destination '" + Fixture + "'");
        }

        /// <summary>Runs a script in pwsh inside the namespace omgcli, where a broadcast reaches the box.</summary>
        public static string RunInClientNamespace(string script)
        {
            // Runs `ip netns exec` with pwsh; ArgumentList passes each argument as-is, so the
            // multi-line script needs no quoting.
            var psi = new ProcessStartInfo("ip") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "netns", "exec", "omgcli", Path.Combine(Repo, ".tools", "pwsh"), "-NoProfile", "-NonInteractive", "-Command", "Import-Module OfficeMaster\n" + Login + script })
                psi.ArgumentList.Add(a);
            // Lets Import-Module in the child find the module.
            psi.Environment["PSModulePath"] = Module.Parent;
            using (Process p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and block the child; both texts are returned together.
                var errors = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                errors.Wait();
                return output + errors.Result;
            }
        }

        public static string Openssl(string dir, string args)
        {
            var psi = new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the calling test straight away.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }

    [Collection("OfficeMaster")]
    public class BoxTests
    {
        [Fact]
        public void Discovery_FindsTheBoxByBroadcastSerialAndPrefixes()
        {
            // Looks the box up by plain serial, SN: and IP: prefixes, by an unknown serial, and by
            // constructing the session type with a null host, which finds the box by broadcast.
            string output = Box.RunInClientNamespace(
                "Get-OmAllBoxes | ForEach-Object { $_ } | ForEach-Object { 'all ' + $_.Name + '=' + $_.Value }\n" +
                "'serial ' + (Get-OmIpAddress 12345); 'sn ' + (Get-OmIpAddress SN:12345); 'ip ' + (Get-OmIpAddress IP:10.77.1.2)\n" +
                "'unknown ' + (Get-OmIpAddress 54321)\n" +
                "$z = [ZendaBex.Zenrilia]::new([NullString]::Value, 'root', 'omc', '#', 5000); 'null ' + $z.list[0].ZenriliaSerialNumber + '=' + $z.list[0].ZenriliaIpAddress");
            // TrimEnd drops the carriage returns pwsh may leave at line ends.
            string[] lines = output.Split('\n').Select(l => l.TrimEnd()).ToArray();
            Assert.Contains("all 12345=10.77.1.2", lines);
            Assert.Contains("serial 10.77.1.2", lines);
            Assert.Contains("sn 10.77.1.2", lines);
            Assert.Contains("ip 10.77.1.2", lines);
            // An unknown serial gives an error text, not an address.
            Assert.Contains(lines, l => l.Contains("no connection to gateway"));
            Assert.Contains("null 12345=10.77.1.2", lines);
            // Given an address, Get-OmIpAddress returns it unchanged.
            Assert.Equal(new[] { Box.Ip }, Box.Lines("Get-OmIpAddress $b"));
        }

        [Fact]
        public void BoxInfo_GivesVersionsVariablesAndEeprom()
        {
            var version = Box.Pairs("Get-OmVersion $b");
            Assert.Equal("3.10.7", version["UserFS"]);
            Assert.Equal("3.10.2", version["Modules"]);
            Assert.Equal("3.10.1", version["Utils"]);
            Assert.Equal(new[] { "12345" }, Box.Pairs("Get-OmEnvironmentVariable $b SERNUM").Values);

            var eeprom = Box.Lines("Get-OmEepromInfos $b");
            Assert.Equal("0x50 mainboard MG2000 serial 12345, license required", eeprom.First());
            Assert.Contains("SERNUM=12345", eeprom);
            // The EEPROM lines must not include the command name line or comment lines.
            Assert.DoesNotContain(eeprom, l => l.StartsWith("i2cinfo") || l.StartsWith("#"));
        }

        [Fact]
        public void FileSystemInfo_ParsesTheXmlAndPassesRawFormats()
        {
            var mounts = Box.Lines("Get-OmFileSystemInfo $b | ForEach-Object { $_ } | ForEach-Object { $_.MountPoint + ' ' + $_.PercentUsed }");
            // Mount points come back in this order, each with a percentage.
            Assert.Equal(new[] { "/", "/data", "/tmp" }, mounts.Select(m => m.Split(' ')[0]));
            Assert.All(mounts, m => Assert.EndsWith("%", m));
            // MountFilter is a regular expression matched against the mount point.
            Assert.Equal(new[] { "/data" }, Box.Lines("Get-OmFileSystemInfo $b -MountFilter '^/d' | ForEach-Object { $_ } | ForEach-Object { $_.MountPoint }"));

            Assert.StartsWith("{\"omgsysteminfo\": {\"id0\"", Box.Lines("Get-OmFileSystemInfo $b -RawOutput $true -RawFormat json").Single());
            Assert.Contains("omgsysteminfo.id1.mountpoint=/data", Box.Lines("Get-OmFileSystemInfo $b -RawOutput $true -RawFormat txt"));
            // With LuaFilter only /tmp is kept, giving exactly a header, one entry and a closing
            // line.
            var lua = Box.Lines("Get-OmFileSystemInfo $b -RawOutput $true -RawFormat lua -LuaFilter '^/t'");
            Assert.Equal("omgsysteminfo = {", lua[0]);
            Assert.Contains("mountpoint = \"/tmp\"", lua[1]);
            Assert.Equal(3, lua.Count);
        }

        [Fact]
        public void DateTime_SetGivesTheBoxItsTimeNtpServerAndZone()
        {
            try
            {
                Box.Run("Set-OmDateTime $b -Date 03/04/29 -Time 15:16:17 -NtpServer time.box.test -Timezone Europe/Paris");
                var date = (DateTime)Box.Run("Get-OmDateTime $b").Single().BaseObject;
                // Allows up to one minute between setting the clock and reading it back.
                Assert.InRange(date, new DateTime(2029, 3, 4, 15, 16, 17), new DateTime(2029, 3, 4, 15, 17, 17));
                // Only the box's clock moves; the host clock is left alone.
                Assert.NotEqual(2029, DateTime.Now.Year);
                string cfg = File.ReadAllText(Path.Combine(Box.Root, "data", "config.cfg"));
                Assert.Contains("\"time.box.test\"", cfg);
                Assert.Contains("\"Europe/Paris\"", cfg);
                // The box's localtime must be a byte-for-byte copy of the host's zoneinfo file for
                // the chosen zone.
                Assert.Equal(File.ReadAllBytes("/usr/share/zoneinfo/Europe/Paris"), File.ReadAllBytes(Path.Combine(Box.Root, "etc", "localtime")));

                // A time without a date is refused with this message.
                using (PowerShell ps = Module.Open())
                    Assert.Equal("invalid Date/Time", Module.FirstError(ps, "Set-OmDateTime " + Box.Ip + " -Time 10:00:00").Message);
            }
            finally
            {
                // Puts the box back on current time and UTC before restoring the configuration.
                Box.Run("Set-OmDateTime $b -DateTime (Get-Date) -Timezone Etc/UTC");
                Box.RestoreConfig();
            }
        }

        [Fact]
        public void DateTime_SetWithoutZoneGivesAZoneAtTheHostsOffsetAllYear()
        {
            // this machine runs at UTC: its zone name is no Windows id, so the zone is picked by offset
            try
            {
                Box.Run("Set-OmDateTime $b -DateTime (Get-Date)");
                // Takes the zone name the cmdlet wrote into config.cfg.
                string zone = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(Path.Combine(Box.Root, "data", "config.cfg")), "TimeZone: \"([^\"]+)\"").Groups[1].Value;
                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
                TimeSpan host = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                // The chosen zone must give the host's current offset on the first of January and
                // of July, e.g. a host at UTC+0 needs a zone with +0 in both months, so it has no
                // daylight shift the host lacks.
                Assert.Equal(new[] { host, host }, new[] { 1, 7 }.Select(m => tz.GetUtcOffset(new DateTime(DateTime.Now.Year, m, 1))));
                Assert.Equal(File.ReadAllBytes("/usr/share/zoneinfo/" + zone), File.ReadAllBytes(Path.Combine(Box.Root, "etc", "localtime")));
            }
            finally
            {
                Box.Run("Set-OmDateTime $b -DateTime (Get-Date) -Timezone Etc/UTC");
                Box.RestoreConfig();
            }
        }

        [Fact]
        public void EnvironmentVariable_AfterAFailedSshLoginComesOverUdp()
        {
            // A wrong password with a two-second timeout must still yield the serial number.
            Assert.Equal(new[] { "12345" }, Box.Pairs("Get-OmEnvironmentVariable $b SERNUM -UserPassword wrong -Timeout 2000").Values);
        }

        [Fact]
        public void Configuration_SetThenGetGivesTheNewValues()
        {
            try
            {
                Assert.Equal("OK", Box.Lines("Set-OmGateBaseConfiguration $b -PriType T1 -NumberOfPri 2 -NumberOfBri 1 -Pri1Channels 23 -Pri2Channels 10 " +
                    "-UseDhcp 0 -IpAddress 10.77.0.9 -IpMask 255.255.0.0 -IpGateway 10.77.0.1 -IpDns1 10.77.0.1 -IpDns2 10.77.0.3").Single());
                var base_ = Box.Pairs("Get-OmGateBaseConfiguration $b");
                // The gateway and first DNS values set above are not checked here.
                Assert.Equal("T1 2 23 10 1 0 10.77.0.9 255.255.0.0 10.77.0.3", string.Join(" ", new[] { "PriType", "NumberOfPri", "Pri1Channels",
                    "Pri2Channels", "NumberOfBri", "UseDhcp", "IpAddress", "IpMask", "IpDns2" }.Select(k => base_[k])));
                // parameters left out leave the ISDN units as they are
                Box.Run("Set-OmGateBaseConfiguration $b -SyslogIp 10.77.0.1");
                var kept = Box.Pairs("Get-OmGateBaseConfiguration $b");
                Assert.Equal("2 23 10 1", string.Join(" ", new[] { "NumberOfPri", "Pri1Channels", "Pri2Channels", "NumberOfBri" }.Select(k => kept[k])));
                // Writing the configuration leaves .bak copies of both files and no .tmp files.
                string[] data = Directory.GetFiles(Path.Combine(Box.Root, "data")).Select(Path.GetFileName).ToArray();
                Assert.Contains("config.cfg.bak", data);
                Assert.Contains("config.lua.bak", data);
                Assert.DoesNotContain(data, f => f.EndsWith(".tmp"));
                Assert.StartsWith("config = {", File.ReadAllText(Path.Combine(Box.Root, "data", "config.lua")));

                Box.Run("Set-OmGateBaseDialplan $b -ExtensionLength 4 -E164Prefix '+4940555' -CountryCode 41 -MediationServer med.box.test -Analog1 '+4940555100' -TLS true");
                var dial = Box.Pairs("Get-OmGateBaseDialplan $b");
                // The value passed as -Analog1 is read back under the key Analog0.
                Assert.Equal("4 +4940555 41 med.box.test True +4940555100", string.Join(" ", new[] { "ExtensionLength", "E164Prefix", "CountryCode",
                    "MediationServer", "TLS", "Analog0" }.Select(k => dial[k])));

                Box.Run("Set-OmVoipConfiguration $b -Vad on -PacketTime 30 -EchoCanceller off -EarlyMedia off -EarlyProgress on -Srtp required -Codecs u");
                var voip = Box.Pairs("Get-OmVoipConfiguration $b");
                Assert.Equal("on 30 off off on required u", string.Join(" ", new[] { "VAD", "PacketTime", "EchoCanceller", "EarlyMedia",
                    "EarlyProgress", "SRTP", "Codecs" }.Select(k => voip[k])));
            }
            finally
            {
                // Turns DHCP back on before the fixture is restored.
                Box.Run("Set-OmGateBaseConfiguration $b -UseDhcp 1");
                Box.RestoreConfig();
            }
        }

        [Fact]
        public void BackupAndRestore_CopyTheBoxConfiguration()
        {
            // Receives the backup and is deleted in finally.
            string backup = Path.GetTempFileName();
            try
            {
                Assert.Equal("successful", Box.Lines("Backup-OmGateConfiguration $b '" + backup + "'").Single());
                Assert.Equal(File.ReadAllBytes(Path.Combine(Box.Root, "data", "config.cfg")), File.ReadAllBytes(backup));

                Assert.Equal("Successful, reboot needed to activate restored configuration!",
                    Box.Lines("Restore-OmGateConfiguration $b -Destination '" + Box.Fixture + "'").Single());
                Assert.Equal(File.ReadAllBytes(Box.Fixture), File.ReadAllBytes(Path.Combine(Box.Root, "data", "config.cfg")));
                Assert.Contains("string_SipBindPort = \"5066\"", File.ReadAllText(Path.Combine(Box.Root, "data", "config.lua")));
                // A missing source file gives a message line rather than a PowerShell error.
                Assert.Equal("Source file not found.", Box.Lines("Restore-OmGateConfiguration $b -Destination /nonexistent/config.cfg").Single());
            }
            finally
            {
                File.Delete(backup);
            }
        }

        [Fact]
        public void Interfaces_GiveLineStateChannelsAndCalls()
        {
            // Keeps list items 0, 1, 2 and 6, each shown as its text plus its channel count.
            Assert.Equal("1.a-PRI=L1UPL2UP 30|1.b-PRI=disabled 30|2.a-BRI=disabled 2|3.a-FXS=disabled 1",
                string.Join("|", Box.Lines("Get-OmInterfaceState $b | ForEach-Object { $_ } | ForEach-Object { \"$_ \" + $_.Channels.Count }")
                    .Where((s, i) => i < 3 || i == 6)));
            var channels = Box.Lines("(Get-OmInterfaceChannels $b)[0].Channels");
            // The first interface's channels are named 1.a/B1 to 1.a/B30 in order.
            Assert.Equal(Enumerable.Range(1, 30).Select(n => "1.a/B" + n), channels);
            Assert.Equal("1.a-PRI=L1UPL2UP 1 30", Box.Lines("(Get-OmInterfaceCallState $b)[0] | ForEach-Object { \"$_ \" + $_.CallCount + ' ' + $_.ChannelStates.Count }").Single());
        }

        [Fact]
        public void Restart_QuickRebootPowerOffAndWait()
        {
            // Each switch gives its own single output line.
            Assert.Equal(new[] { "restarting gateway processes" }, Box.Lines("Restart-OmGate $b -Quick"));
            Assert.Equal(new[] { "The system is going down for reboot NOW!" }, Box.Lines("Restart-OmGate $b"));
            Assert.Equal(new[] { "The system is going down for system halt NOW!" }, Box.Lines("Restart-OmGate $b -PowerOff"));
            Assert.Equal(new[] { "reconnected to ZENRILIA" }, Box.Lines("Restart-OmGate $b -Wait"));
        }

        [Fact]
        public void Certificates_RequestImportAndTestAgainstAServer()
        {
            // Working folder for the keys, requests and certificates made with openssl.
            string dir = Directory.CreateTempSubdirectory("boxcert").FullName;
            Process server = null;
            try
            {
                var request = Box.Pairs("Initialize-OmCertificateRequest $b -CommonName box.test -CountryName DE");
                Assert.Equal("True", request["OK"]);
                Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", request["Result"]);
                Assert.Equal(request["Result"], Box.Pairs("Get-OmCertificateRequest $b")["Result"]);
                File.WriteAllText(Path.Combine(dir, "req.pem"), request["Result"]);
                // A one-day CA signs the box's request and a separate server key, so the box can
                // later verify the server once it trusts the CA.
                Box.Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -subj /CN=BoxTestCA -days 1");
                Box.Openssl(dir, "x509 -req -in req.pem -CA ca.pem -CAkey ca.key -CAcreateserial -out cert.pem -days 1");
                Box.Openssl(dir, "req -newkey rsa:2048 -nodes -keyout srv.key -out srv.csr -subj /CN=server");
                Box.Openssl(dir, "x509 -req -in srv.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out srv.pem -days 1");

                // a certificate for another key is refused, a missing file is an error, the right one is taken
                Assert.Equal("False", Box.Pairs("Import-OmCertificate $b -CertificateFile '" + Path.Combine(dir, "ca.pem") + "'")["OK"]);
                // A missing certificate file raises DirectoryNotFoundException.
                using (PowerShell ps = Module.Open())
                    Assert.IsType<DirectoryNotFoundException>(Module.FirstError(ps, "Import-OmCertificate " + Box.Ip + " -UserName root -UserPassword omc -ShellPrompt '#' -CertificateFile /nonexistent/cert.pem"));
                Assert.Equal("certificate verified", Box.Pairs("Import-OmCertificate $b -CertificateFile '" + Path.Combine(dir, "cert.pem") + "'")["Result"]);
                Assert.Equal(File.ReadAllText(Path.Combine(dir, "cert.pem")), File.ReadAllText(Path.Combine(Box.Root, "data", "cert.pem")));
                // A key file is refused as a root certificate; the CA certificate is accepted.
                Assert.Equal("False", Box.Pairs("Import-OmRootCertificate $b -CertificateFile '" + Path.Combine(dir, "ca.key") + "'")["OK"]);
                Assert.Equal("True", Box.Pairs("Import-OmRootCertificate $b -CertificateFile '" + Path.Combine(dir, "ca.pem") + "'")["OK"]);

                // Serves with the CA-signed certificate on the host; stdin is redirected so
                // openssl does not read the console, and the pause gives it time to start
                // listening.
                server = Process.Start(new ProcessStartInfo("openssl", "s_server -accept 10.77.0.1:4433 -cert srv.pem -key srv.key -www")
                    { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true });
                System.Threading.Thread.Sleep(500);
                var test = Box.Pairs("Test-OmRootCertificate $b -Host 10.77.0.1 -Port 4433");
                Assert.Equal("True", test["OK"]);
                Assert.EndsWith("Successful", test["Result"]);
                // Nothing listens on this port, so the test reports False.
                Assert.Equal("False", Box.Pairs("Test-OmRootCertificate $b -Host 10.77.0.1 -Port 4434")["OK"]);

                // A new request creates req.pem and tmpkey.pem; clearing must remove both.
                Box.Run("Initialize-OmCertificateRequest $b -CommonName box.test");
                Assert.Equal(new[] { "Done" }, Box.Lines("Clear-OmCertificateRequest $b"));
                Assert.False(File.Exists(Path.Combine(Box.Root, "data", "req.pem")));
                Assert.False(File.Exists(Path.Combine(Box.Root, "data", "tmpkey.pem")));
            }
            finally
            {
                // Only a server still running is killed; the folder is removed either way.
                if (server != null && !server.HasExited)
                    server.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TestCalls_InboundWaitsForACallThatTheOutboundTestPlaces()
        {
            // Stop comes first so the state starts inactive; after Test-OmInboundCall the result
            // reads "wait for call".
            Assert.Equal("inactive wait for call", string.Join(" ", Box.Lines("Stop-OmInboundCall $b | Out-Null; Get-OmInboundCallResult $b; Test-OmInboundCall $b | Out-Null; Get-OmInboundCallResult $b")));
            // The outbound test call is the one the waiting inbound test receives.
            Assert.Equal(new[] { "Testcall succeeded" }, Box.Lines("Test-OmOutboundCall $b 4711 -LocalIp 10.77.0.1"));
            // The first read reports the success, and the next read is inactive again.
            Assert.Equal("successfull inactive", string.Join(" ", Box.Lines("Get-OmInboundCallResult $b; Get-OmInboundCallResult $b")));
            // Stopping a waiting inbound test reports stopped, then inactive.
            Assert.Equal("stopped inactive", string.Join(" ", Box.Lines("Test-OmInboundCall $b | Out-Null; Stop-OmInboundCall $b; Get-OmInboundCallResult $b")));
        }

        [Fact]
        public void Licence_TheBoxsValuesRefuse()
        {
            var values = Box.Run("Get-OmLicenseEnabled $b; Get-OmLicenseDateLimit $b; Get-OmLicenseMaxUsers $b; Get-OmLicenseMaxLines $b; " +
                "Get-OmLicenseSerialNumber $b; Get-OmLicenseSerialCode $b; Get-OmIsLicenseFree $b; Get-OmLicenseTag $b Enable -TagType bool")
                .Select(o => o.BaseObject).ToArray();
            // Values come in the order of the commands in the script.
            Assert.Equal(new object[] { false, new DateTime(2020, 1, 1), 0, 0, 12345, "NOLIC-12345", false, "0" }, values);
            // The licence date limit lies in the past.
            Assert.True((DateTime)values[1] < DateTime.Today);
            // An unknown tag writes nothing but nulls.
            Assert.DoesNotContain(Box.Run("Get-OmLicenseTag $b NoSuchTag"), o => o != null);
        }

        [Fact]
        public void DoCmdStatus_AnswersOnTheCommandPort()
        {
            // DoCmdStatus returns the command's output followed by a status line carrying its exit
            // status.
            Assert.Equal("12345\r\n:sh --status=0", Box.Run("[ZendaBex.Zenrilia]::new($b, 'root', 'omc', '#', 5000).DoCmdStatus('echo $SERNUM')").Single().BaseObject);
            Assert.Equal(":sh --status=1", Box.Run("[ZendaBex.Zenrilia]::new($b, 'root', 'omc', '#', 5000).DoCmdStatus('false')").Single().BaseObject);
        }
    }
}
