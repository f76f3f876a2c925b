/*
 * Starts the service program with the registry values that ServiceSetup writes and a user-settings
 * file holding two users. The test checks that Start establishes the gateway endpoint and gives an
 * endpoint only to the enabled user, and that Dispose terminates the platform and empties the user
 * list. The constructor calls Ensure before anything reads Settings, so the registry values are in
 * place first.
 */
using System.IO;
using LANRORIA.Lync.OMSip2Lync;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Rtc.Collaboration;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so tests sharing the registry,
    /// g_program and the static default-user settings do not overlap.
    /// </summary>
    [Collection("service")]
    public class StartTests
    {
        public StartTests()
        {
            ServiceSetup.Ensure();
            // Clears the static defaults so that each test resolves the default user settings
            // again.
            DefaultUser.GlobalDefaultUserSettings = null;
        }

        [Fact]
        public void StartRunsOneAgentPerEnabledUserAndStopEndsThePlatform()
        {
            // Alice has "<default>" for ServerFqdn and Enabled and is expected to be enabled with
            // the RegistrarFQDN from ServiceSetup. Bob is disabled and gets no endpoint.
            File.WriteAllText(Path.Combine(ServiceSetup.DataPath, "omsip2lync.usersettings.xml"),
                "<ArrayOfUser>" +
                "<User><Id>1</Id><Uri>sip:alice@example.test</Uri><ServerFqdn>&lt;default&gt;</ServerFqdn><Enabled>&lt;default&gt;</Enabled></User>" +
                "<User><Id>2</Id><Uri>sip:bob@example.test</Uri><Enabled>False</Enabled></User>" +
                "</ArrayOfUser>");
            var program = new OMSip2LyncProgram(Settings.Default);
            OMSip2LyncProgram.g_program = program;
            program.LoadUsers();

            program.Start();
            ApplicationEndpoint gateway = program.GatewayAgent.EndpointGateway;
            ComputedUser alice = program.UserList.FindUserById("1"), bob = program.UserList.FindUserById("2");

            Assert.Equal(LocalEndpointState.Established, gateway.State);
            // Built from ApplicationID "omsip2lync" and ApplicationLocalhostFqdn "localhost" as
            // written by ServiceSetup.
            Assert.Equal("sip:omsip2lync@localhost", gateway.OwnerUri);
            Assert.Single(program.UserAgents);
            Assert.Equal(LocalEndpointState.Established, alice.EndpointLync.State);
            Assert.Equal("registrar.test", alice.EndpointLync.Settings.ServerFqdn);
            Assert.Equal(PresenceInfo.PresenceAvailability.Offline, alice.PresenceInfo.Availability);
            Assert.Null(bob.EndpointLync);

            program.Dispose();

            Assert.Equal(PlatformState.Terminated, gateway.Platform.State);
            Assert.Equal(LocalEndpointState.Terminated, gateway.State);
            Assert.Empty(program.UserList);
        }
    }
}
