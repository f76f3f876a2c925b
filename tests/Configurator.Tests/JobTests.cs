/*
 * Drives configurator view models as their pages would, through commands and public methods, and
 * asserts what ends up in the test registry key, the data files, the log folder or the view
 * models' notifications. Each test runs against the one registry and folder tree that
 * ConfiguratorSetup creates per run. The tests run one after another and share the users file, the
 * static licence values and Messenger.Default. For that reason, each test that depends on users
 * writes the users file itself before it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;
using LANRORIA.Logger;
using LANRORIA.Lync.OMSip2Lync;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Win32;
using Xunit;

namespace Configurator.Tests
{
    /// <summary>
    /// One test per configurator job whose view model runs without WPF: each goes through the view
    /// model the main window's page binds, and checks what the job leaves in the registry or files.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public JobTests()
        {
            // Touching the class runs its static constructor, which points the registry at the
            // run's folder and writes the settings, before any view model reads them.
            ConfiguratorSetup.Ensure();
        }

        /// <summary>
        /// Reads back what the view models actually saved, not their in-memory lists.
        /// </summary>
        private static UserList ReadUsers()
        {
            using (var fs = File.OpenRead(ConfiguratorSetup.DataFile("omsip2lync.usersettings.xml")))
                return (UserList)new XmlSerializer(typeof(UserList)).Deserialize(fs);
        }

        /// <summary>
        /// Enabled is set through SetEnabled, the same flag that GetEnabled reads back in the
        /// assertions.
        /// </summary>
        private static User NewUser(string id, string uri, bool enabled)
        {
            var u = new User();
            u.Id = id;
            u.Uri = uri;
            u.SetEnabled(enabled);
            return u;
        }

        [Fact]
        public void FileImportAndExportButtonsShowTheUsersPageAndSendTheirOwnClick()
        {
            var vm = new MainViewModel();
            var recipient = new object();
            var screens = new List<string>();
            var clicks = new List<string>();
            // A private recipient object lets the test remove exactly its own handlers afterwards.
            AppMessages.ChangeMainScreenMessage.Register(recipient, s => screens.Add(s));
            AppMessages.RibbonButtonClicked.Register(recipient, AppMessages.MessageType.UserFileImportClicked, s => clicks.Add("import"));
            AppMessages.RibbonButtonClicked.Register(recipient, AppMessages.MessageType.UserFileExportClicked, s => clicks.Add("export"));

            vm.FileImportCommand.Execute(null);
            vm.FileExportCommand.Execute(null);
            // The messenger is static; without this, these lists would keep collecting messages
            // from later tests.
            Messenger.Default.Unregister(recipient);

            // Both buttons switch to the users list once each, and each one sends its own click
            // type, in order.
            Assert.Equal(new[] { AppMessages.ViewTypes.UsersListView, AppMessages.ViewTypes.UsersListView }, screens);
            Assert.Equal(new[] { "import", "export" }, clicks);
        }

        [Fact]
        public void ServiceSettingsSaveToTheRegistryAndTheDefaultUserFileAndCancelRestoresThem()
        {
            var vm = new GlobalServiceSettings();
            // Loads the values ConfiguratorSetup wrote under HKLM, hence "gateway.test".
            vm.LoadSettings();
            Assert.Equal("gateway.test", vm.GatewayFqdn);

            vm.GatewayFqdn = "saved.gateway.test";
            vm.SaveCommand.Execute(null);
            vm.GatewayFqdn = "unsaved.gateway.test";
            // Cancel must return to the last saved value ("saved.gateway.test"), not to the value
            // loaded at the start.
            vm.CancelCommand.Execute(null);

            Assert.Equal("saved.gateway.test", vm.GatewayFqdn);
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(ConfiguratorSetup.Key))
                Assert.Equal("saved.gateway.test", rk.GetValue("GatewayFqdn"));
            Assert.Contains("saved.gateway.test", File.ReadAllText(ConfiguratorSetup.DataFile("omsip2lync.defaultusersettings.xml")));
        }

        [Fact]
        public void ServiceSettingsCancelRefreshesTheGatewayBoxes()
        {
            var vm = new GlobalServiceSettings();
            vm.LoadSettings();
            vm.GatewayFqdn = "unsaved.gateway.test";
            vm.GatewayPort = 5999;
            var changed = new List<string>();
            // The handler is attached after the edits, so only notifications raised by Cancel are
            // recorded.
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            vm.CancelCommand.Execute(null);

            Assert.Contains("GatewayFqdn", changed);
            Assert.Contains("GatewayPort", changed);
        }

        [Fact]
        public void UserDefaultsSavedAreLoadedAgain()
        {
            var vm = new GlobalUserSettings();
            vm.LoadSettings();
            vm.UriPrefix = "sip:pre.";
            vm.SaveCommand.Execute(null);

            // A fresh instance shows that the prefix comes from storage, not from the first view
            // model.
            var again = new GlobalUserSettings();
            again.LoadSettings();
            Assert.Equal("sip:pre.", again.UriPrefix);
        }

        [Fact]
        public void UserDefaultsCancelReloadsTheSavedDefaultsAndShowsTheirEnabledFlags()
        {
            var vm = new GlobalUserSettings();
            vm.LoadSettings();
            vm.UriPrefix = "sip:saved.";
            vm.UserEnabled = false;
            vm.SaveCommand.Execute(null);
            vm.UriPrefix = "sip:cancelled.";
            vm.UserEnabled = true;
            // Save updated the static defaults; the later unsaved edits did not reach them.
            Assert.Equal("sip:saved.", DefaultUser.GlobalDefaultUserSettings.UriPrefix);
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            vm.CancelCommand.Execute(null);

            Assert.Equal("sip:saved.", vm.UriPrefix);
            Assert.False(vm.UserEnabled);
            // Cancel must notify the flag boxes too; otherwise they would keep showing the
            // cancelled values.
            Assert.Contains("UserEnabled", changed);
            Assert.Contains("RegisterForIMCall", changed);
        }

        [Fact]
        public void UsersListShowsUsersBeyondTheLicenceDeactivatedAndDisableDeleteSaveWithBackup()
        {
            // Three users, of which u1 and u2 are enabled and u3 is disabled.
            var list = new UserList { NewUser("u1", "sip:alice@test", true), NewUser("u2", "sip:bob@test", true), NewUser("u3", "sip:carol@test", false) };
            using (var fs = File.Create(ConfiguratorSetup.DataFile("omsip2lync.usersettings.xml")))
                new XmlSerializer(typeof(UserList)).Serialize(fs, list);
            // The licence values as Helper.GetLicense would set them: one user allowed.
            Helper.LicenseFree = false;
            Helper.LicenseEnabled = true;
            Helper.LicenseMaxUsers = 1;
            Helper.LicenseDateLimit = DateTime.Today.AddDays(30);

            var vm = new UsersList();
            // An empty filter shows all three users.
            vm.FilterList("", null);
            Assert.Equal(3, vm.EntryCount);
            // With one user allowed, u1 fits, u2 is flagged as beyond the licence, and the
            // disabled u3 is not flagged.
            Assert.Equal(new[] { false, true, false }, vm.UserListDisplay.Select(u => u.DeactivatedByLicense));

            // A search for "bob" leaves only u2, whose URI contains it.
            vm.FilterList(null, "bob");
            Assert.Equal("u2", vm.UserListDisplay.Single().Id);

            // Together these leave u1 disabled, u3 gone and u2 unchanged in the file, plus at
            // least one file in the Backup folder.
            vm.DisableUser("u1");
            vm.DeleteUser("u3");
            UserList saved = ReadUsers();
            Assert.Equal(new[] { "u1", "u2" }, saved.Select(u => u.Id));
            Assert.False(saved.FindUserById("u1").GetEnabled());
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(ConfiguratorSetup.DataPath, "Backup")));
        }

        [Fact]
        public void UsersRefreshAfterAFileImportOrACancelledEditLetsTheNextSaveKeepTheFile()
        {
            var list = new UserList { NewUser("r1", "sip:erin@test", true) };
            using (var fs = File.Create(ConfiguratorSetup.DataFile("omsip2lync.usersettings.xml")))
                new XmlSerializer(typeof(UserList)).Serialize(fs, list);
            var vm = new UsersList();
            vm.FilterList("", null);
            // A cancelled simple edit leaves its pages' values in the page's own User; a file
            // import copies another users file in place.
            vm.UserList.FindUserById("r1").Uri = "sip:cancelled@test";
            // Rewriting the file with a second user stands for a file import done behind the view
            // model's back.
            list.Add(NewUser("r2", "sip:imported@test", true));
            using (var fs = File.Create(ConfiguratorSetup.DataFile("omsip2lync.usersettings.xml")))
                new XmlSerializer(typeof(UserList)).Serialize(fs, list);

            // What the page does on UserRefresh.
            vm.FillList();
            // FillList has re-read the file, which drops the in-memory URI edit and picks up r2;
            // this call then shows the refreshed list.
            vm.FilterList(null, null);
            vm.SaveUsers();

            // The saved file holds erin's original URI and the imported user, so the stale edit
            // was not written back.
            Assert.Equal(new[] { "sip:erin@test", "sip:imported@test" }, ReadUsers().Select(u => u.Uri));
        }

        [Fact]
        public void SimpleEditorAddsANewUserAndReplacesAnEditedOne()
        {
            var vm = new SimpleUserEdit();
            vm.EditableUser = NewUser("simple-1", "sip:dave@test", true);
            vm.OK(null);
            vm.EditableUser = NewUser("simple-1", "sip:dave2@test", true);
            // The second OK has the same id, so it replaces the user; Single fails if a duplicate
            // was added.
            vm.OK(null);

            Assert.Equal("sip:dave2@test", ReadUsers().Single(u => u.Id == "simple-1").Uri);
        }

        [Fact]
        public void PhoneRegexDialogPreviewsAndOkTakesOnlyAValidPatternWithAastraGroups()
        {
            var vm = new ImportUserPhoneRegex();
            vm.PreviewBefore = "+49301234";
            vm.RegExprDisplay = @"^\+49(\d+)$";
            vm.RegExprReplaceDisplay = @"0\1";
            // Worked example: group 1 captures "301234", and the replacement puts "0" before it,
            // giving "0301234".
            Assert.Equal("0301234", vm.PreviewAfter);

            vm.OkCommand.Execute(null);
            // "(" is not a valid pattern, so this second OK must leave the stored values
            // untouched.
            vm.RegExprDisplay = "(";
            vm.OkCommand.Execute(null);
            Assert.Equal(@"^\+49(\d+)$", vm.RegExpr);
            // The replacement typed as \1 is stored as 0$1, the group syntax Regex.Replace uses.
            Assert.Equal("0$1", vm.RegExprReplace);
        }

        [Fact]
        public void ServiceLogViewReadsTodaysLogTheServiceWrites()
        {
            // Writes today's weekday file, e.g. omsip2lync.7.log on a Sunday; disposing closes it
            // before the view reads it.
            using (var log = new LANRORIALogger(LANRORIALogger.ExecutingAssembly, ConfiguratorSetup.LogPath, "omsip2lync"))
                log.WriteOutput("service started for the log view");

            var vm = new LogsService();
            vm.Refresh(null);
            Assert.Contains(vm.FileContent, l => l.Contains("service started for the log view"));
        }

        [Fact]
        public void SdpUsageAddedAndRemovedIsSavedToTheRegistry()
        {
            var vm = new SdpUsage();
            vm.FillList();
            // Two user agents with different SDP indexes are added through the display list the
            // page binds.
            vm.SdpUsageListDisplay.Add(new Settings.SDPUsageSetting { UserAgent = "Aastra 6869i", SDPIndex = "2" });
            vm.SdpUsageListDisplay.Add(new Settings.SDPUsageSetting { UserAgent = "snom D785", SDPIndex = "1" });
            vm.SaveCommand.Execute(null);

            var again = new SdpUsage();
            again.FillList();
            // The name is given in other letter case, so the registry check shows that deletion
            // matches without regard to case.
            again.DeleteSdpUsage("AASTRA 6869I");
            again.SaveCommand.Execute(null);

            // Each saved entry is one value under the SdpUsage subkey, named by its user agent.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(ConfiguratorSetup.Key + @"\SdpUsage"))
                Assert.Equal(new[] { "snom D785" }, rk.GetValueNames());
        }

        [Fact]
        public void SdpUsageCancelReloadsTheSavedList()
        {
            var vm = new SdpUsage();
            vm.FillList();
            // Counting before the edit lets the test compare with the saved list, whatever earlier
            // tests left in it.
            int saved = vm.SdpUsageListDisplay.Count;
            vm.SdpUsageListDisplay.Add(new Settings.SDPUsageSetting { UserAgent = "cancelled agent", SDPIndex = "1" });
            vm.CancelCommand.Execute(null);

            Assert.Equal(saved, vm.SdpUsageListDisplay.Count);
            Assert.DoesNotContain(vm.SdpUsageListDisplay, u => u.UserAgent == "cancelled agent");
        }

        [Fact]
        public void PresenceNumbersAreSavedToTheRegistryAndThePhoneMenu()
        {
            var vm = new PresenceCalledPartyNumbers();
            vm.LoadSettings();
            vm.PresenceAwayCalledPartyNumber = "*99";
            // Save writes the number both to the registry value and to presence.xml in the data
            // folder.
            vm.SaveCommand.Execute(null);

            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(ConfiguratorSetup.Key))
                Assert.Equal("*99", rk.GetValue("PresenceAwayCalledPartyNumber"));
            Assert.Contains("*99", File.ReadAllText(ConfiguratorSetup.DataFile("presence.xml")));
        }

        [Fact]
        public void PresenceNumbersCancelRefreshesTheLeadingZeroBox()
        {
            var vm = new PresenceCalledPartyNumbers();
            vm.LoadSettings();
            // The property name is used exactly as spelled, because Cancel must raise
            // PropertyChanged under that same name.
            vm.ForwardCalledPartyNumberReplaceLeadiongZero = "+41";
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            vm.CancelCommand.Execute(null);

            Assert.Contains("ForwardCalledPartyNumberReplaceLeadiongZero", changed);
        }

        [Fact]
        public void InstallationCheckFindsTheLyncBuildNumber()
        {
            // Only this registry value is written; it stands for an installed product with version
            // "6.0.9319.0".
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Real-Time Communications"))
                rk.SetValue("ProductVersion", "6.0.9319.0");

            var vm = new LyncInstall();
            vm.Refresh(false);
            Assert.True(vm.Installed);
            // The build number is the third part of the version string: "6.0.9319.0" gives 9319.
            Assert.Equal(9319, vm.ProductVersion);
        }
    }
}
