/*
 * Cmdlet that acts only when a service named omsyslog in any letter case exists: it adds TCP and
 * UDP port 514 rules through a Firewall object created with "OM", then restarts that service. The
 * rules are added before the service is touched, and the restart waits for the Stopped state by
 * polling rather than with WaitForStatus.
 */
using System;
using System.Management.Automation;
using System.ServiceProcess;
using System.Threading;

using ZendaBex;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Open, "OmSyslogFirewall")]
    public class OpenOmSyslogFirewall : Cmdlet
    {
        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            object str = "Syslog service not found, aborting firewall operation";

            var scTemp = ServiceController.GetServices();

            foreach (var scService in scTemp)
            {
                if (scService.ServiceName.ToLower().CompareTo("omsyslog") == 0)
                {
                    Firewall fw = new Firewall("OM");

                    fw.AddTCPFWRule(514);
                    WriteVerbose("Added TCP 514 Rule");

                    fw.AddUDPFWRule(514);
                    WriteVerbose("Added UDP 514 Rule");

                    str = "TCP and UDP Rules added";
                    WriteObject(str);

                    bool bSyslogSvcStopped = false;

                    if (scService.Status != ServiceControllerStatus.Stopped &&
                        scService.Status != ServiceControllerStatus.StopPending &&
                        scService.CanStop)
                    {
                        scService.Stop();
                        WriteVerbose("Stopped Syslog Service");
                        bSyslogSvcStopped = true;
                    }

                    // If this call stopped the service, Status is polled up to 500 times with 50
                    // ms sleeps, about 25 seconds in all. Otherwise a single check is made, so a
                    // stopped service is started and a running one that could not be stopped is
                    // left as it is. If Stopped is never seen, nothing is started and nothing more
                    // is written.
                    for (int i = 0; i < (bSyslogSvcStopped ? 500 : 1); i++)
                    {
                        // Refresh is needed because ServiceController caches Status from its last
                        // query; without it the loop would keep seeing the old state.
                        scService.Refresh();
                        if (scService.Status == ServiceControllerStatus.Stopped)
                        {
                            scService.Start();
                            WriteVerbose("Started Syslog Service");
                            break;
                        }
                        Thread.Sleep(50);
                    }
                    break;
                }
            }
        }
    }
}
