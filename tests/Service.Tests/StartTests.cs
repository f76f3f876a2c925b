using System.IO;
using LANRORIA.Lync.OMSip2Lync;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Rtc.Collaboration;
using Xunit;

namespace Service.Tests
{
    [Collection("service")]
    public class StartTests
    {
        public StartTests()
        {
            ServiceSetup.Ensure();
            DefaultUser.GlobalDefaultUserSettings = null;
        }

        [Fact]
        public void StartRunsOneAgentPerEnabledUserAndStopEndsThePlatform()
        {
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

        [Fact]
        public void DefaultValuesComeFromTheGlobalDefaultUser()
        {
            var stored = new User { Id = "3", Uri = "sip:carol@example.test" };
            stored.ServerPort = "5062";

            var user = new ComputedUser(stored);

            Assert.Equal("<default>", stored.GatewayFqdn);
            Assert.Equal("gateway.test", user.GatewayFqdn);
            Assert.Equal(5067, user.GetGatewayPort());
            Assert.Equal("registrar.test", user.ServerFqdn);
            Assert.Equal(5062, user.GetServerPort());
            Assert.False(user.GetCryptedGateway());
            Assert.True(user.GetEnabled());
            Assert.True(user.GetModifyUserPresence());
            Assert.False(user.bRegisterForIMCall);
        }
    }
}
