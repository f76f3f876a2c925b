using ZendaBex;
using System.Management.Automation;
using System.Threading;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet restarts, reboots or powers off the gateway.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsLifecycle.Restart, "OmGate")]
	public class RestartOmGate : ZenriliaCmdlet
	{
		private bool _Quick;
		private bool _Wait;
		private bool _PowerOff;

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, Position = 1, HelpMessage = "If true only processes are restarted.")]
		[ValidateNotNullOrEmpty]
		public new SwitchParameter Quick
		{
			get { return _Quick; }
			set { _Quick = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, Position = 2, HelpMessage = "Wait til box is back")]
		[ValidateNotNullOrEmpty]
		public new SwitchParameter Wait
		{
			get { return _Wait; }
			set { _Wait = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, Position = 3, HelpMessage = "Shutdown and turn off")]
		[ValidateNotNullOrEmpty]
		public new SwitchParameter PowerOff
		{
			get { return _PowerOff; }
			set { _PowerOff = value; }
		}

		/// <summary>
		/// Powers off, restarts or reboots the gateway and writes the result.
		/// </summary>
		public override void Run()
		{
			// Switches are checked in this order: PowerOff, then Quick, then Wait. Wait only
			// matters when neither of the others is set.
			if (PowerOff)
			{
				string res = zenrilia.Poweroff();
				// Splits the reply on CRLF and drops its first and last lines. For example,
				// "a\r\nb\r\nc" leaves just "b". The guards stop an empty or one-line reply from
				// throwing.
				System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>(res.Split(new string[] { "\r\n" }, System.StringSplitOptions.None));
				if (lines.Count > 0)
					lines.RemoveAt(0);
				if (lines.Count > 0)
					lines.RemoveAt(lines.Count - 1);

				WriteObject(lines);
			}
			else
			if (Quick)
			{
				string res = zenrilia.Restart();
				System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>(res.Split(new string[] { "\r\n" }, System.StringSplitOptions.None));
				if (lines.Count > 0)
					lines.RemoveAt(0);
				if (lines.Count > 0)
					lines.RemoveAt(lines.Count - 1);

				WriteObject(lines);
			}
			else
			if (!Wait)
			{
				string res = zenrilia.Reboot();
				System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>(res.Split(new string[] { "\r\n" }, System.StringSplitOptions.None));
				if (lines.Count > 0)
					lines.RemoveAt(0);
				if (lines.Count > 0)
					lines.RemoveAt(lines.Count - 1);

				WriteObject(lines);
			}
			else
			{
				object res = zenrilia.GetBaseConfiguration();
				WriteVerbose("start reboot");
				res = zenrilia.Reboot();
				WriteVerbose("start waiting");
				// Fixed 20 s pause before reconnecting. The old session is closed and a new Zenrilia
				// with a 5000 timeout replaces it, because the box goes down during the reboot.
				Thread.Sleep(20 * 1000);
				zenrilia.Close();
				zenrilia = new Zenrilia(Identity, UserName, UserPassword, ShellPrompt, (uint)5000);
				// At most 30 probes, each given zenrilia.Timeout.
				for (int i = 0; i < 30; i++)
				{
					if (zenrilia.Wait5secsForIpAddress(zenrilia.Timeout))
						break;
					WriteVerbose("waiting");
				}

				// The result comes from this last probe. Failure produces a warning and a text
				// result rather than an exception.
				if (!zenrilia.Wait5secsForIpAddress(zenrilia.Timeout))
				{
					WriteWarning("Waiting exceeded. Could not reconnect to ZENRILIA.");
					res = "reconnect to ZENRILIA failed";
				}
				else
				{
					res = "reconnected to ZENRILIA";
				}

				WriteObject(res);
			}
		}
	}
}
