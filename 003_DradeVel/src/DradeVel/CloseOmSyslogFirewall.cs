/*
 * Cmdlet that deletes the TCP and UDP port 514 rules through a Firewall object created with "OM",
 * then restarts the service whose name matches omsyslog in any letter case. The service is stopped
 * first only if it is running and stoppable, and the success message is written even when no such
 * service exists.
 */
using System;
using System.Management.Automation;
using System.ServiceProcess;

using ZendaBex;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Close, "OmSyslogFirewall")]
    public class CloseOmSyslogFirewall : Cmdlet
    {
        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            Firewall fw = new Firewall("OM");

            fw.DeleteTCPFWRule(514);
            fw.DeleteUDPFWRule(514);

            ServiceController[] scServices = ServiceController.GetServices();

            foreach (var scTemp in scServices)
            {
                if (scTemp.ServiceName.ToLower().CompareTo("omsyslog") == 0)
                {
                    if (scTemp.Status != ServiceControllerStatus.Stopped &&
                        scTemp.Status != ServiceControllerStatus.StopPending &&
                        scTemp.CanStop)
                    {
                        scTemp.Stop();
                        // WaitForStatus throws System.ServiceProcess.TimeoutException if the
                        // service has not reached Stopped within 25 seconds, so Start is then not
                        // reached.
                        scTemp.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
                    }
                    scTemp.Start();
                    break;
                }
            }

            WriteObject("TCP and UDP Rules deleted");
        }
    }
}
