using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using LANRORIA.Logger;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
    /// <summary>
    /// The service host: loads the settings and users, asks the gateway for the licence, starts the
    /// gateway endpoint and one agent per enabled user, and on stop disposes them.
    /// </summary>
    class OMSip2LyncProgram : IDisposable
    {
        internal static OMSip2LyncProgram g_program;

        internal Settings Settings { get; set; }
        internal ComputedUserList UserList { get; set; }
        internal Gateway2LyncUserAgent GatewayAgent { get; private set; }
        internal List<Lync2GatewayUserAgent> UserAgents { get; private set; }

        internal OMSip2LyncProgram(Settings settings)
        {
            Settings = settings;
            UserList = new ComputedUserList();
            UserAgents = new List<Lync2GatewayUserAgent>();
        }

        /// <summary>
        /// Started by the service manager, runs as the service OMSip2Lync; otherwise until Ctrl+C
        /// or a line (Enter) on the console; the end of input does not stop it.
        /// </summary>
        static int Main(string[] args)
        {
            // the service's own log, omsip2lync.<day>.log, which the configurator's service log view reads
            Helper.g_log = new LANRORIALogger(LANRORIALogger.ExecutingAssembly, Settings.Default.AppLogPath, "omsip2lync");
            if (StartedAsService())
            {
                ServiceBase.Run(new OMSip2LyncService());
                return 0;
            }
            ManualResetEvent evStop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; evStop.Set(); };
            new Thread(() => { if (Console.In.ReadLine() != null) evStop.Set(); }) { IsBackground = true }.Start();

            StartProgram();
            Console.WriteLine("OMSip2Lync running, log in " + Settings.Default.AppLogPath + "; Enter or Ctrl+C stops");
            evStop.WaitOne();
            g_program.Dispose();
            Console.WriteLine("OMSip2Lync stopped");
            return 0;
        }

        /// <summary>
        /// Windows's service manager starts the program not user-interactive; Mono's mono-service
        /// (Mono's UserInteractive is always false) hands ServiceBase its RunService callback first.
        /// </summary>
        static bool StartedAsService()
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return !Environment.UserInteractive;
            }
            FieldInfo fi = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            return fi != null && fi.GetValue(null) != null;
        }

        /// <summary>
        /// The start of the console and of the service: users, licence, endpoints and agents.
        /// </summary>
        static void StartProgram()
        {
            g_program = new OMSip2LyncProgram(Settings.Default);
            g_program.LoadUsers();
            g_program.QueryLicense();
            g_program.Start();
        }

        /// <summary>
        /// Reads the global default user and the users that the configurator wrote to AppDataPath.
        /// </summary>
        internal void LoadUsers()
        {
            string sDefaults = Path.Combine(Settings.AppDataPath, "omsip2lync.defaultusersettings.xml");
            if (File.Exists(sDefaults))
            {
                using (FileStream fs = new FileStream(sDefaults, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    DefaultUser.GlobalDefaultUserSettings = (DefaultUser)new XmlSerializer(typeof(DefaultUser)).Deserialize(fs);
                }
            }
            string sUsers = Path.Combine(Settings.AppDataPath, "omsip2lync.usersettings.xml");
            if (File.Exists(sUsers))
            {
                using (FileStream fs = new FileStream(sUsers, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    foreach (User usr in (UserList)new XmlSerializer(typeof(UserList)).Deserialize(fs))
                    {
                        UserList.Add(new ComputedUser(usr));
                    }
                }
            }
            Helper.WriteOutput("OMSip2LyncProgram: " + UserList.Count + " users from " + sUsers);
        }

        /// <summary>
        /// Asks the gateway module for the licence; a failure leaves the licence unset.
        /// </summary>
        internal void QueryLicense()
        {
            Helper.WriteOutput("OMSip2LyncProgram: query licence at gateway " + Settings.GatewayFqdn);
            try
            {
                Helper.GetLicense(Settings.GatewayFqdn);
            }
            catch (Exception ex)
            {
                Helper.WriteOutput("OMSip2LyncProgram: licence query failed: " + ex.Message);
            }
            Helper.WriteOutput(string.Format("OMSip2LyncProgram: licence free={0} enabled={1} maxusers={2} datelimit={3}",
                Helper.LicenseFree, Helper.LicenseEnabled, Helper.LicenseMaxUsers, Helper.LicenseDateLimit));
        }

        /// <summary>
        /// Starts the gateway endpoint, then one agent per enabled user on its platform.
        /// </summary>
        internal void Start()
        {
            GatewayAgent = new Gateway2LyncUserAgent();
            GatewayAgent.run();
            if (GatewayAgent.EndpointGateway == null)
            {
                Helper.WriteOutput("OMSip2LyncProgram: gateway endpoint NOT started, no user agents");
                return;
            }
            StartUserAgents();
            Settings.UserSettingsChanged += Settings_UserSettingsChanged;
            Settings.StartUserSettingsChangeNotification();
            // the gateways answer with a register command per registered phone
            GatewayAgent.GetRegisteredPhones();
        }

        /// <summary>
        /// One agent per enabled user on the gateway endpoint's platform.
        /// </summary>
        void StartUserAgents()
        {
            foreach (ComputedUser usr in UserList.ToArray())
            {
                if (usr.GetEnabled() != true)
                {
                    Helper.WriteOutput("OMSip2LyncProgram: user disabled: " + usr.ToString());
                    continue;
                }
                try
                {
                    Lync2GatewayUserAgent agent = new Lync2GatewayUserAgent(usr.Id, GatewayAgent.EndpointGateway.Platform, GatewayAgent.EndpointGateway);
                    agent.run();
                    UserAgents.Add(agent);
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput("OMSip2LyncProgram: user agent " + usr.Id + ": " + ex.Message);
                    Helper.WriteOutput(ex);
                }
            }
            Helper.WriteOutput("OMSip2LyncProgram: started, " + UserAgents.Count + " user agents");
        }

        /// <summary>
        /// The configurator saved the users: the running users' endpoints end, and the users are
        /// read and started again.
        /// </summary>
        void Settings_UserSettingsChanged(object sender)
        {
            lock (UserAgents)
            {
                Helper.WriteOutput("OMSip2LyncProgram: user settings changed, reload users");
                foreach (ComputedUser usr in UserList.ToArray())
                {
                    if (usr.EndpointLync != null)
                    {
                        usr.EndpointLync.EndTerminate(usr.EndpointLync.BeginTerminate(null, null));
                    }
                }
                UserAgents.Clear();
                UserList.Dispose();
                try
                {
                    LoadUsers();
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput("OMSip2LyncProgram: reload users: " + ex.Message);
                }
                StartUserAgents();
            }
        }

        public void Dispose()
        {
            Helper.WriteOutput("OMSip2LyncProgram: stop");
            Settings.UserSettingsChanged -= Settings_UserSettingsChanged;
            Settings.StopUserSettingsChangeNotification();
            foreach (Lync2GatewayUserAgent agent in UserAgents)
            {
                agent.Dispose();
            }
            UserAgents.Clear();
            if (GatewayAgent != null)
            {
                GatewayAgent.Dispose();
                GatewayAgent = null;
            }
            UserList.Dispose();
            Helper.WriteOutput("OMSip2LyncProgram: stopped");
        }

        /// <summary>
        /// The service under the name the configurator installs and controls (sc.exe, ServiceController).
        /// </summary>
        class OMSip2LyncService : ServiceBase
        {
            internal OMSip2LyncService()
            {
                ServiceName = "OMSip2Lync";
            }

            protected override void OnStart(string[] args)
            {
                StartProgram();
            }

            protected override void OnStop()
            {
                g_program.Dispose();
            }
        }
    }
}
